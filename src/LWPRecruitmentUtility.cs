/*
 * Recruits fixed template characters at a console and handles their deaths. TryRecruitTemplate
 * checks that the console is on a map, asks the game component whether the kind may be recruited
 * and compares the map's silver against the cost. It then fetches the tracked pawn (reviving it if
 * dead) or generates a new one, stamps the template onto it, takes the silver, spawns it near the
 * console and registers it. HandleSpecialPawnDeath drops a dying integrated pawn's gear where its
 * body lies, removes the corpse and notifies the tracker. A debug path spawns ordinary humanlike
 * kinds with no cost, template or tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace LimworldPawnMod
{
    public static class LWPRecruitmentUtility
    {
        /// <summary>
        /// Returns at once unless the kind is integrated, meaning it has a template extension or
        /// carries the integrated tag in its weapon tags, so ordinary deaths are untouched.
        /// </summary>
        public static void HandleSpecialPawnDeath(Pawn pawn)
        {
            if (pawn?.kindDef == null || !LWPRenderUtility.IsIntegratedPawnKind(pawn.kindDef))
            {
                return;
            }

            // The corpse's position and map are preferred over the held ones, and both drops run
            // before the corpse is destroyed below, while its location can still be read.
            IntVec3 dropCell = pawn.Corpse?.Position ?? pawn.PositionHeld;
            Map map = pawn.Corpse?.Map ?? pawn.MapHeld;

            TryDropDeathCarriedItems(pawn, dropCell, map);
            TryDropDeathApparel(pawn, dropCell, map);
            DestroyCorpseIfNeeded(pawn);

            // If no game component instance exists, the kill is not recorded anywhere.
            LWPRecruitmentGameComponent.Instance?.NotifySpecialPawnKilled(pawn);
        }

        /// <summary>
        /// Template kinds cost their configured silverCost, floored at 1, so 0 or a negative value
        /// becomes 1. Other kinds cost their race's base market value rounded but at least 100:
        /// 1749.6 gives 1750 and 40 gives 100. A null kind or race costs 0.
        /// </summary>
        public static int GetSilverCost(PawnKindDef kindDef)
        {
            LWPRecruitTemplateDefExtension templateExtension = LWPRenderUtility.GetTemplateExtension(kindDef);
            if (templateExtension != null)
            {
                return Mathf.Max(1, templateExtension.silverCost);
            }

            if (kindDef?.race == null)
            {
                return 0;
            }

            return Mathf.Max(100, Mathf.RoundToInt(kindDef.race.BaseMarketValue));
        }

        public static int CountSilver(Map map)
        {
            if (map == null)
            {
                return 0;
            }

            // Sums stackCount over every silver thing the map lister holds, wherever it lies on
            // the map.
            return map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(thing => thing.stackCount);
        }

        /// <summary>
        /// Every check runs before anything changes, and the pawn is obtained before any silver is
        /// taken, so a failed revival or generation costs nothing. On any false return, reason
        /// holds a translated message.
        /// </summary>
        public static bool TryRecruitTemplate(Building building, PawnKindDef kindDef, out string reason)
        {
            reason = null;
            if (building == null || building.Map == null)
            {
                reason = "LWPIP_RadioNotOnMap".Translate();
                return false;
            }

            var tracker = LWPRecruitmentGameComponent.Instance;
            if (tracker == null)
            {
                reason = "LWPIP_TrackerNotInitialized".Translate();
                return false;
            }

            // CanRecruitTemplate fills reason itself when it refuses.
            if (!tracker.CanRecruitTemplate(kindDef, out reason))
            {
                return false;
            }

            int silverCost = GetSilverCost(kindDef);
            int availableSilver = CountSilver(building.Map);
            // For example, a cost of 500 with 320 on the map fails with a message showing both
            // numbers.
            if (availableSilver < silverCost)
            {
                reason = "LWPIP_NeedSilver".Translate(silverCost, availableSilver);
                return false;
            }

            // One cell is chosen here and shared by the restore step and the spawn step, so the
            // pawn ends up in one place.
            IntVec3 spawnCell = FindSpawnCell(building);
            Pawn pawn = GetOrCreateRecruitPawn(kindDef, tracker, spawnCell, building.Map);
            if (pawn == null)
            {
                reason = "LWPIP_FailedGenerateOrRestoreSpecialPawn".Translate();
                return false;
            }

            if (!ConsumeSilver(building.Map, silverCost))
            {
                reason = "LWPIP_FailedConsumeSilver".Translate();
                return false;
            }

            // Covers pawns already on a map, which are moved, and unspawned ones, which are newly
            // generated or held among world pawns.
            EnsureSpawned(pawn, spawnCell, building.Map);

            // Marks the renderer's graphics dirty so they are rebuilt after the template and age
            // changes.
            pawn.Drawer.renderer.SetAllGraphicsDirty();
            // Registration happens only after every earlier step has succeeded.
            tracker.RegisterRecruit(kindDef, pawn);
            Messages.Message("LWPIP_RecruitedMessage".Translate(pawn.LabelShortCap), pawn, MessageTypeDefOf.PositiveEvent, false);
            return true;
        }

        /// <summary>
        /// Skips the tracker, the cost and the template, and accepts only humanlike kinds.
        /// </summary>
        public static bool TryDebugSpawnPawnKind(Building building, PawnKindDef kindDef, out string reason)
        {
            reason = null;
            if (building == null || building.Map == null)
            {
                reason = "LWPIP_RadioNotOnMap".Translate();
                return false;
            }

            if (kindDef == null || kindDef.RaceProps == null || !kindDef.RaceProps.Humanlike)
            {
                reason = "LWPIP_DebugSpawnNotHumanlike".Translate();
                return false;
            }

            Pawn pawn = PawnGenerator.GeneratePawn(kindDef, Faction.OfPlayer);
            GenSpawn.Spawn(pawn, FindSpawnCell(building), building.Map);
            pawn.Drawer.renderer.SetAllGraphicsDirty();
            Messages.Message("LWPIP_DebugSpawnedMessage".Translate(pawn.LabelShortCap), pawn, MessageTypeDefOf.NeutralEvent, false);
            return true;
        }

        public static IEnumerable<PawnKindDef> GetDebugSpawnKinds()
        {
            // Lists humanlike kinds that are not integrated, sorted by label, or by defName where
            // the label is null.
            return DefDatabase<PawnKindDef>.AllDefsListForReading
                .Where(kind => (kind.RaceProps?.Humanlike ?? false) && !LWPRenderUtility.IsIntegratedPawnKind(kind))
                .OrderBy(kind => kind.label ?? kind.defName);
        }

        /// <summary>
        /// Without a template, only the name is set, taken from the kind's label. With one, the
        /// name comes from the translated fixed name or the label. Backstories are replaced only
        /// where the template sets them, then the age and listed skills are applied. The steps
        /// after that refresh work types and graphics.
        /// </summary>
        public static void ApplyTemplateToPawn(Pawn pawn, PawnKindDef kindDef)
        {
            if (pawn == null || kindDef == null)
            {
                return;
            }

            LWPRecruitTemplateDefExtension templateExtension = LWPRenderUtility.GetTemplateExtension(kindDef);
            if (templateExtension == null)
            {
                // NameTriple.FromString parses the label into the pawn's name.
                if (!kindDef.label.NullOrEmpty())
                {
                    pawn.Name = NameTriple.FromString(kindDef.label);
                }

                return;
            }

            string fixedName = GetTranslatedFixedName(kindDef, templateExtension);
            if (!fixedName.NullOrEmpty())
            {
                pawn.Name = NameTriple.FromString(fixedName);
            }
            else if (!kindDef.label.NullOrEmpty())
            {
                pawn.Name = NameTriple.FromString(kindDef.label);
            }

            if (pawn.story != null)
            {
                if (templateExtension.childhoodBackstory != null)
                {
                    pawn.story.Childhood = templateExtension.childhoodBackstory;
                }

                if (templateExtension.adulthoodBackstory != null)
                {
                    pawn.story.Adulthood = templateExtension.adulthoodBackstory;
                }
            }

            ApplyFixedAge(pawn, templateExtension);

            if (pawn.skills != null && templateExtension.fixedSkills != null)
            {
                for (int i = 0; i < templateExtension.fixedSkills.Count; i++)
                {
                    LWPRecruitTemplateSkillEntry entry = templateExtension.fixedSkills[i];
                    if (entry?.skill != null)
                    {
                        SkillRecord skill = pawn.skills.GetSkill(entry.skill);
                        if (skill != null)
                        {
                            // Levels are clamped to 0..20, so 25 becomes 20 and -3 becomes 0;
                            // passion is overwritten as given.
                            skill.Level = Mathf.Clamp(entry.level, 0, 20);
                            skill.passion = entry.passion;
                        }
                    }
                }
            }

            // Backstories can disable work types, so the cached disabled set is recalculated
            // before work settings are reinitialized.
            pawn.Notify_DisabledWorkTypesChanged();
            pawn.workSettings?.EnableAndInitialize();
            pawn.Drawer.renderer.SetAllGraphicsDirty();
        }

        /// <summary>
        /// Gives a name without needing a pawn: the translated fixed name, else the kind's label,
        /// or null when kindDef is null.
        /// </summary>
        public static string GetTemplateDisplayName(PawnKindDef kindDef)
        {
            LWPRecruitTemplateDefExtension templateExtension = LWPRenderUtility.GetTemplateExtension(kindDef);
            string fixedName = GetTranslatedFixedName(kindDef, templateExtension);
            if (!fixedName.NullOrEmpty())
            {
                return fixedName;
            }

            return kindDef?.label;
        }

        /// <summary>
        /// Returns null unless the template sets a fixedName. The translation key uses templateKey,
        /// falling back to defName: a templateKey of Scout gives LWPIP_FixedName_Scout. When no
        /// translation exists for that key, the raw fixedName is returned.
        /// </summary>
        private static string GetTranslatedFixedName(PawnKindDef kindDef, LWPRecruitTemplateDefExtension extension)
        {
            if (extension == null || extension.fixedName.NullOrEmpty())
            {
                return null;
            }

            string templateId = extension.templateKey ?? kindDef?.defName;
            if (!templateId.NullOrEmpty())
            {
                string translationKey = "LWPIP_FixedName_" + templateId;
                if (translationKey.CanTranslate())
                {
                    return translationKey.Translate();
                }
            }

            return extension.fixedName;
        }

        /// <summary>
        /// A negative minimum turns the fixed age off, and a maximum below the minimum collapses to
        /// it. A random whole number of years is drawn inclusively. One year is 60 days of 60000
        /// ticks, so min 25 with max 20 always gives 25 × 3,600,000 = 90,000,000 ticks. The long
        /// literal keeps the product in 64 bits.
        /// </summary>
        private static void ApplyFixedAge(Pawn pawn, LWPRecruitTemplateDefExtension extension)
        {
            if (pawn?.ageTracker == null || extension == null || extension.fixedBiologicalAgeMin < 0)
            {
                return;
            }

            int min = Mathf.Max(0, extension.fixedBiologicalAgeMin);
            int max = extension.fixedBiologicalAgeMax >= min ? extension.fixedBiologicalAgeMax : min;
            int years = Rand.RangeInclusive(min, max);
            long biologicalTicks = years * 60000L * 60L;
            pawn.ageTracker.AgeBiologicalTicks = biologicalTicks;
            // Chronological age is raised to at least the new biological age and is never lowered.
            if (pawn.ageTracker.AgeChronologicalTicks < biologicalTicks)
            {
                pawn.ageTracker.AgeChronologicalTicks = biologicalTicks;
            }
        }

        /// <summary>
        /// Handles three cases. A tracked dead pawn has its corpse removed, is resurrected, reset
        /// and re-templated. A tracked live pawn is only re-templated. With no tracked pawn, a
        /// fresh player-faction pawn is generated. The result is null only when resurrection fails,
        /// and the lookup's bool result is ignored because a null pawn already means none.
        /// </summary>
        private static Pawn GetOrCreateRecruitPawn(PawnKindDef kindDef, LWPRecruitmentGameComponent tracker, IntVec3 spawnCell, Map map)
        {
            tracker.TryGetCanonicalPawn(kindDef, out Pawn pawn);

            if (pawn != null)
            {
                if (pawn.Dead)
                {
                    DestroyCorpseIfNeeded(pawn);
                    if (!ResurrectionUtility.TryResurrect(pawn, new ResurrectionParams
                    {
                        removeDiedThoughts = true,
                        restoreMissingParts = true,
                        noLord = true,
                        dontSpawn = false
                    }))
                    {
                        return null;
                    }

                    // The reset runs before the template so the template's name, age and skills
                    // are the last values written.
                    ResetRecruitState(pawn, map, spawnCell);
                    ApplyTemplateToPawn(pawn, kindDef);
                    return pawn;
                }

                ApplyTemplateToPawn(pawn, kindDef);
                return pawn;
            }

            Pawn generatedPawn = PawnGenerator.GeneratePawn(kindDef, Faction.OfPlayer);
            ApplyTemplateToPawn(generatedPawn, kindDef);
            return generatedPawn;
        }

        /// <summary>
        /// Notifies the settings of the faction change and stamps joinTick with the current game
        /// tick, but only while a game is playing. It also destroys equipment and inventory with
        /// Vanish so nothing drops, and moves the pawn only if it is already spawned on the target
        /// map.
        /// </summary>
        private static void ResetRecruitState(Pawn pawn, Map map, IntVec3 spawnCell)
        {
            if (pawn.playerSettings != null)
            {
                pawn.playerSettings.Notify_FactionChanged();
            }

            if (pawn.playerSettings != null && Current.ProgramState == ProgramState.Playing)
            {
                pawn.playerSettings.joinTick = Find.TickManager.TicksGame;
            }

            if (pawn.equipment != null)
            {
                pawn.equipment.DestroyAllEquipment(DestroyMode.Vanish);
            }

            if (pawn.inventory != null)
            {
                pawn.inventory.DestroyAll(DestroyMode.Vanish);
            }

            if (pawn.Spawned && pawn.Map == map)
            {
                pawn.Position = spawnCell;
            }
        }

        /// <summary>
        /// A pawn spawned on the target map is moved to the cell, and one spawned on a different
        /// map is left where it is. An unspawned pawn is taken out of the world pawn list before
        /// spawning, so it is not held there while also on the map.
        /// </summary>
        private static void EnsureSpawned(Pawn pawn, IntVec3 spawnCell, Map map)
        {
            if (pawn.Spawned)
            {
                if (pawn.Map == map && pawn.Position != spawnCell)
                {
                    pawn.Position = spawnCell;
                }

                return;
            }

            if (Find.WorldPawns.Contains(pawn))
            {
                Find.WorldPawns.RemovePawn(pawn);
            }

            GenSpawn.Spawn(pawn, spawnCell, map);
        }

        /// <summary>
        /// Vanish removes the corpse without leaving anything behind.
        /// </summary>
        private static void DestroyCorpseIfNeeded(Pawn pawn)
        {
            Corpse corpse = pawn.Corpse;
            if (corpse != null && !corpse.Destroyed)
            {
                corpse.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// Equipment drops on the cell and inventory near it; nothing happens without a map or a
        /// valid cell.
        /// </summary>
        private static void TryDropDeathCarriedItems(Pawn pawn, IntVec3 dropCell, Map map)
        {
            if (pawn == null || map == null || !dropCell.IsValid)
            {
                return;
            }

            if (pawn.equipment != null)
            {
                pawn.equipment.DropAllEquipment(dropCell, false, false);
            }

            if (pawn.inventory != null)
            {
                pawn.inventory.DropAllNearPawn(dropCell, false, true);
            }
        }

        private static void TryDropDeathApparel(Pawn pawn, IntVec3 dropCell, Map map)
        {
            if (pawn?.apparel == null || map == null || !dropCell.IsValid)
            {
                return;
            }

            // The worn list is copied because each TryDrop removes an entry from the live
            // collection.
            List<Apparel> wornApparel = pawn.apparel.WornApparel?.ToList();
            if (wornApparel == null || wornApparel.Count == 0)
            {
                return;
            }

            for (int i = wornApparel.Count - 1; i >= 0; i--)
            {
                Apparel apparel = wornApparel[i];
                if (apparel == null)
                {
                    continue;
                }

                pawn.apparel.TryDrop(apparel, out _, dropCell, false);
            }
        }

        /// <summary>
        /// A zero or negative amount succeeds without touching any silver. Stacks are taken in
        /// lister order: whole stacks are destroyed and the last one is split. For example, 250
        /// from stacks of 100 and 200 destroys the first, splits 150 off the second and leaves 50.
        /// </summary>
        private static bool ConsumeSilver(Map map, int amount)
        {
            if (amount <= 0)
            {
                return true;
            }

            // The lister's list is copied first because destroying stacks changes it during the
            // loop.
            List<Thing> silverStacks = map.listerThings.ThingsOfDef(ThingDefOf.Silver).ToList();
            int remaining = amount;

            for (int i = 0; i < silverStacks.Count && remaining > 0; i++)
            {
                Thing stack = silverStacks[i];
                int consume = Mathf.Min(stack.stackCount, remaining);
                (consume >= stack.stackCount ? stack : stack.SplitOff(consume)).Destroy(DestroyMode.Vanish);
                remaining -= consume;
            }

            return remaining <= 0;
        }

        /// <summary>
        /// Prefers the interaction cell, falling back to the building's own position when that cell
        /// is out of bounds. It then picks a random walkable cell within 3 of it, or returns the
        /// preferred cell if none is found.
        /// </summary>
        private static IntVec3 FindSpawnCell(Building building)
        {
            IntVec3 preferredCell = building.InteractionCell.InBounds(building.Map)
                ? building.InteractionCell
                : building.Position;

            if (CellFinder.TryRandomClosewalkCellNear(preferredCell, building.Map, 3, out IntVec3 resultCell))
            {
                return resultCell;
            }

            return preferredCell;
        }
    }
}
