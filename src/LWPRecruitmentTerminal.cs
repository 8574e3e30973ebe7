/*
 * Defines def extensions that tag pawn kinds as recruit templates and terminals with a channel,
 * plus a game component that keeps one special pawn per template key. For each key the component
 * stores a canonical pawn, which is saved across loads, and an active living pawn. Its reconcile
 * pass gathers every matching pawn from maps, corpses, world pawns and the stored canonical entry,
 * picks both entries, and removes living pawns other than the canonical one. It runs every 180
 * ticks and at the start of most queries, so reading counts or template lists can destroy pawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace LimworldPawnMod
{
    public sealed class LWPRecruitmentTerminalDefExtension : DefModExtension
    {
        public string channelKey;
    }

    public sealed class LWPRecruitTemplateSkillEntry
    {
        public SkillDef skill;
        public int level;
        public Passion passion = Passion.None;
    }

    /// <summary>
    /// Marks a pawn kind as a recruit template. Kinds that share one templateKey share one tracking
    /// slot; without a templateKey the defName is the key. A null or empty channelKey puts the
    /// template in the default channel.
    /// </summary>
    public sealed class LWPRecruitTemplateDefExtension : DefModExtension
    {
        public string templateKey;
        public string channelKey;
        public int silverCost = 1000;
        public string fixedName;
        public BackstoryDef childhoodBackstory;
        public BackstoryDef adulthoodBackstory;
        public List<LWPRecruitTemplateSkillEntry> fixedSkills;
        public int fixedBiologicalAgeMin = -1;
        public int fixedBiologicalAgeMax = -1;
    }

    public sealed class LWPRecruitmentGameComponent : GameComponent
    {
        /// <summary>
        /// Set by the constructor and by Instance; each newly constructed component replaces it.
        /// </summary>
        private static LWPRecruitmentGameComponent instance;
        private const int CleanupIntervalTicks = 180;

        /// <summary>
        /// Template key to the living pawn currently counted for that template; read by
        /// CanRecruitTemplate, TryGetLivingPawn and LivingSpecialCount.
        /// </summary>
        private Dictionary<string, Pawn> lwpActiveSpecialPawnsByTemplate = new Dictionary<string, Pawn>();
        /// <summary>
        /// Template key to the remembered original pawn, kept after death; it changes only through
        /// RegisterRecruit or when the stored pawn is no longer found.
        /// </summary>
        private Dictionary<string, Pawn> lwpCanonicalSpecialPawnsByTemplate = new Dictionary<string, Pawn>();
        /// <summary>
        /// Hold each dictionary's keys and pawns while loading, until the pawn references resolve.
        /// </summary>
        private List<string> lwpActiveTemplateKeysWorkingList;
        private List<Pawn> lwpActivePawnsWorkingList;
        private List<string> lwpCanonicalTemplateKeysWorkingList;
        private List<Pawn> lwpCanonicalPawnsWorkingList;

        public LWPRecruitmentGameComponent(Game game)
        {
            instance = this;
        }

        /// <summary>
        /// Returns null outside a game. Otherwise falls back to the game's registered component and
        /// adds a new one if none exists, so callers get a component even for a save that lacks it.
        /// </summary>
        public static LWPRecruitmentGameComponent Instance
        {
            get
            {
                if (Current.Game == null)
                {
                    return null;
                }

                if (instance == null)
                {
                    instance = Current.Game.GetComponent<LWPRecruitmentGameComponent>();
                    if (instance == null)
                    {
                        instance = new LWPRecruitmentGameComponent(Current.Game);
                        Current.Game.components.Add(instance);
                    }
                }

                return instance;
            }
        }

        public IEnumerable<PawnKindDef> GetSpecialTemplates()
        {
            return GetSpecialTemplatesForChannel(null);
        }

        /// <summary>
        /// A null or empty channel lists only templates without a channel. Cleanup runs at call
        /// time, but filtering and ordering are deferred until the result is enumerated.
        /// </summary>
        public IEnumerable<PawnKindDef> GetSpecialTemplatesForChannel(string channelKey)
        {
            CleanupTrackedState();
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(LWPRenderUtility.IsIntegratedPawnKind)
                .Where(kind => MatchesChannel(kind, channelKey))
                .OrderBy(kind => kind.label ?? kind.defName);
        }

        /// <summary>
        /// Reconciles every template on each read, since it goes through GetSpecialTemplates.
        /// </summary>
        public int TemplateCount
        {
            get { return GetSpecialTemplates().Count(); }
        }

        /// <summary>
        /// Example: a template with channelKey "A" matches only a request for "A" (ordinal,
        /// case-sensitive); a template with no channel matches only a null or empty request.
        /// </summary>
        private static bool MatchesChannel(PawnKindDef kindDef, string channelKey)
        {
            var extension = kindDef?.GetModExtension<LWPRecruitTemplateDefExtension>();
            if (extension == null)
            {
                return false;
            }

            if (channelKey.NullOrEmpty())
            {
                return extension.channelKey.NullOrEmpty();
            }

            return string.Equals(extension.channelKey, channelKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reconciles all templates first, then counts active entries that are still alive.
        /// </summary>
        public int LivingSpecialCount
        {
            get
            {
                CleanupTrackedState();
                return lwpActiveSpecialPawnsByTemplate.Values.Count(pawn => pawn != null && !pawn.Dead);
            }
        }

        /// <summary>
        /// Fails with a translated reason when the kind is null, is not an integrated kind, or its
        /// template already has a living active pawn; reason is null on success. Dead or untracked
        /// pawns do not block recruiting.
        /// </summary>
        public bool CanRecruitTemplate(PawnKindDef kindDef, out string reason)
        {
            if (kindDef == null)
            {
                reason = "LWPIP_NoRecruitableTemplate".Translate().ToString();
                return false;
            }

            if (!LWPRenderUtility.IsIntegratedPawnKind(kindDef))
            {
                reason = "LWPIP_TemplateNotSpecialIntegratedPawn".Translate().ToString();
                return false;
            }

            var templateKey = GetTemplateKey(kindDef);
            CleanupTrackedState(templateKey);
            if (lwpActiveSpecialPawnsByTemplate.TryGetValue(templateKey, out var existing)
                && existing != null
                && !existing.Dead)
            {
                reason = "LWPIP_TemplateAlreadyAlive".Translate(kindDef.label).ToString();
                return false;
            }

            reason = null;
            return true;
        }

        public bool TryGetLivingPawn(PawnKindDef kindDef, out Pawn pawn)
        {
            var templateKey = GetTemplateKey(kindDef);
            CleanupTrackedState(templateKey);
            if (lwpActiveSpecialPawnsByTemplate.TryGetValue(templateKey, out pawn) && pawn != null && !pawn.Dead)
            {
                return true;
            }

            pawn = null;
            return false;
        }

        /// <summary>
        /// Overwrites both entries, so the new pawn becomes canonical even if an older one is still
        /// remembered. No reconcile runs here; the next cleanup treats other living pawns of the
        /// template as duplicates.
        /// </summary>
        public void RegisterRecruit(PawnKindDef kindDef, Pawn pawn)
        {
            if (kindDef == null || pawn == null)
            {
                return;
            }

            var templateKey = GetTemplateKey(kindDef);
            lwpCanonicalSpecialPawnsByTemplate[templateKey] = pawn;
            lwpActiveSpecialPawnsByTemplate[templateKey] = pawn;
        }

        /// <summary>
        /// Unlike TryGetLivingPawn, this succeeds for a dead canonical pawn.
        /// </summary>
        public bool TryGetCanonicalPawn(PawnKindDef kindDef, out Pawn pawn)
        {
            var templateKey = GetTemplateKey(kindDef);
            CleanupTrackedState(templateKey);
            if (lwpCanonicalSpecialPawnsByTemplate.TryGetValue(templateKey, out pawn) && pawn != null)
            {
                return true;
            }

            pawn = null;
            return false;
        }

        public override void GameComponentTick()
        {
            // The full reconcile scans all maps and world pawns per template, so it runs only on
            // every 180th game tick.
            if (Find.TickManager.TicksGame % CleanupIntervalTicks != 0)
            {
                return;
            }

            CleanupTrackedState();
        }

        /// <summary>
        /// Iterates integrated kinds, so kinds sharing one template key reconcile that key more
        /// than once; the repeats find nothing new.
        /// </summary>
        public void CleanupTrackedState()
        {
            var integratedKinds = DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(LWPRenderUtility.IsIntegratedPawnKind)
                .ToList();

            for (var i = 0; i < integratedKinds.Count; i++)
            {
                CleanupTrackedState(GetTemplateKey(integratedKinds[i]));
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Pawns are saved by reference, so these entries resolve to pawns saved elsewhere in
            // the game.
            Scribe_Collections.Look(
                ref lwpActiveSpecialPawnsByTemplate,
                "lwpActiveSpecialPawnsByTemplate",
                LookMode.Value,
                LookMode.Reference,
                ref lwpActiveTemplateKeysWorkingList,
                ref lwpActivePawnsWorkingList);
            Scribe_Collections.Look(
                ref lwpCanonicalSpecialPawnsByTemplate,
                "lwpCanonicalSpecialPawnsByTemplate",
                LookMode.Value,
                LookMode.Reference,
                ref lwpCanonicalTemplateKeysWorkingList,
                ref lwpCanonicalPawnsWorkingList);

            // A save without these entries loads null dictionaries; resetting them keeps later
            // lookups from seeing null.
            if (lwpActiveSpecialPawnsByTemplate == null)
            {
                lwpActiveSpecialPawnsByTemplate = new Dictionary<string, Pawn>();
            }

            if (lwpCanonicalSpecialPawnsByTemplate == null)
            {
                lwpCanonicalSpecialPawnsByTemplate = new Dictionary<string, Pawn>();
            }
        }

        /// <summary>
        /// Same rule as TryAddMatchingPawn: the extension's templateKey, else the defName; null
        /// only for a null kind.
        /// </summary>
        public static string GetTemplateKey(PawnKindDef kindDef)
        {
            return kindDef?.GetModExtension<LWPRecruitTemplateDefExtension>()?.templateKey ?? kindDef?.defName;
        }

        /// <summary>
        /// When no pawn is found or no canonical can be chosen, both entries are cleared. Otherwise
        /// the canonical entry is refreshed, the active entry becomes the canonical pawn while it
        /// lives, and each living pawn other than the canonical one is removed.
        /// </summary>
        private void CleanupTrackedState(string templateKey)
        {
            if (templateKey.NullOrEmpty())
            {
                return;
            }

            var allPawns = GetAllPawnsForTemplate(templateKey);
            if (allPawns.Count == 0)
            {
                lwpActiveSpecialPawnsByTemplate.Remove(templateKey);
                lwpCanonicalSpecialPawnsByTemplate.Remove(templateKey);
                return;
            }

            var canonical = ChooseCanonicalPawn(templateKey, allPawns);
            if (canonical == null)
            {
                lwpActiveSpecialPawnsByTemplate.Remove(templateKey);
                lwpCanonicalSpecialPawnsByTemplate.Remove(templateKey);
                return;
            }

            lwpCanonicalSpecialPawnsByTemplate[templateKey] = canonical;
            // Only the canonical pawn outlives the removal below, so no other living pawn can be
            // the active one.
            var active = canonical.Dead ? null : canonical;
            if (active != null)
            {
                lwpActiveSpecialPawnsByTemplate[templateKey] = active;
            }
            else
            {
                lwpActiveSpecialPawnsByTemplate.Remove(templateKey);
            }

            for (var i = 0; i < allPawns.Count; i++)
            {
                var duplicate = allPawns[i];
                if (duplicate == null || duplicate == canonical || duplicate.Dead)
                {
                    continue;
                }

                // Picks the removal path by where the pawn is held: spawned on a map, kept as a
                // world pawn, or neither.
                if (duplicate.Spawned)
                {
                    duplicate.Destroy(DestroyMode.Vanish);
                }
                else if (Find.WorldPawns.Contains(duplicate))
                {
                    Find.WorldPawns.RemoveAndDiscardPawnViaGC(duplicate);
                }
                else
                {
                    duplicate.Discard(false);
                }
            }
        }

        /// <summary>
        /// When the canonical pawn dies, only the active entry is dropped, which keeps it as the
        /// remembered original and frees the template for recruiting; any other death triggers a
        /// full reconcile of that key.
        /// </summary>
        public void NotifySpecialPawnKilled(Pawn pawn)
        {
            if (pawn?.kindDef == null)
            {
                return;
            }

            var templateKey = GetTemplateKey(pawn.kindDef);
            if (templateKey.NullOrEmpty())
            {
                return;
            }

            if (lwpCanonicalSpecialPawnsByTemplate.TryGetValue(templateKey, out var canonical) && canonical == pawn)
            {
                lwpActiveSpecialPawnsByTemplate.Remove(templateKey);
                return;
            }

            CleanupTrackedState(templateKey);
        }

        /// <summary>
        /// Keeps the stored canonical pawn while it is still found, dead or alive. Otherwise
        /// prefers the living pawn with the most colony time, then the lowest ThingID; only when
        /// none is alive does it apply the same ranking to dead pawns.
        /// </summary>
        private Pawn ChooseCanonicalPawn(string templateKey, List<Pawn> candidates)
        {
            if (lwpCanonicalSpecialPawnsByTemplate.TryGetValue(templateKey, out var existing)
                && candidates.Contains(existing))
            {
                return existing;
            }

            return candidates
                .Where(pawn => pawn != null && !pawn.Dead)
                .OrderByDescending(GetColonyTimeScore)
                .ThenBy(pawn => pawn.ThingID)
                .FirstOrDefault()
                ?? candidates
                    .Where(pawn => pawn != null)
                    .OrderByDescending(GetColonyTimeScore)
                    .ThenBy(pawn => pawn.ThingID)
                    .FirstOrDefault();
        }

        /// <summary>
        /// The HashSet keeps a pawn once even when it shows up on a map, inside a corpse and among
        /// world pawns. The stored canonical pawn is added too, so it counts even when no scan
        /// finds it.
        /// </summary>
        private List<Pawn> GetAllPawnsForTemplate(string templateKey)
        {
            var set = new HashSet<Pawn>();
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.AllPawns)
                {
                    TryAddMatchingPawn(set, pawn, templateKey);
                }

                foreach (var thing in map.listerThings.AllThings)
                {
                    if (thing is Corpse corpse)
                    {
                        TryAddMatchingPawn(set, corpse.InnerPawn, templateKey);
                    }
                }
            }

            foreach (var pawn in Find.WorldPawns.AllPawnsAliveOrDead)
            {
                TryAddMatchingPawn(set, pawn, templateKey);
            }

            if (lwpCanonicalSpecialPawnsByTemplate.TryGetValue(templateKey, out var canonical))
            {
                TryAddMatchingPawn(set, canonical, templateKey);
            }

            return set.Where(pawn => pawn != null).ToList();
        }

        /// <summary>
        /// Adds the pawn only if its kind is integrated and resolves to the same key, so two kinds
        /// sharing one templateKey count as the same template.
        /// </summary>
        private static void TryAddMatchingPawn(HashSet<Pawn> set, Pawn pawn, string templateKey)
        {
            if (pawn?.kindDef == null || !LWPRenderUtility.IsIntegratedPawnKind(pawn.kindDef))
            {
                return;
            }

            var pawnTemplateKey = pawn.kindDef.GetModExtension<LWPRecruitTemplateDefExtension>()?.templateKey
                ?? pawn.kindDef.defName;
            if (pawnTemplateKey == templateKey)
            {
                set.Add(pawn);
            }
        }

        /// <summary>
        /// Ticks since the pawn joined the player. Example: TicksGame 60000 with joinTick 15000
        /// gives 45000. A pawn that never joined scores 0 and a null pawn -1, so both rank below
        /// pawns that joined earlier.
        /// </summary>
        private static int GetColonyTimeScore(Pawn pawn)
        {
            if (pawn == null)
            {
                return -1;
            }

            var joinTick = pawn.playerSettings?.joinTick ?? 0;
            if (joinTick <= 0)
            {
                return 0;
            }

            return Find.TickManager.TicksGame - joinTick;
        }
    }
}
