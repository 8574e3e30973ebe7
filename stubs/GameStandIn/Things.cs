// Stand-in for the game: things, buildings, corpses and pawns with their trackers, pawn generation,
// death and resurrection.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        public IntVec3 Position;
        public Rot4 Rotation = Rot4.South;

        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }
        public string ThingID => def.defName + thingIDNumber;
        public virtual string LabelShortCap => def.LabelCap;
        public virtual string LabelCap => LabelShortCap;
        public virtual IntVec3 PositionHeld => Position;
        public virtual Map MapHeld => Map;
        public Vector3 DrawPos => Position.ToVector3Shifted();

        public virtual void PostMake()
        {
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        public void DeSpawn()
        {
            Map?.listerThings.AllThings.Remove(this);
            Map = null;
        }

        /// <summary>
        /// Destroying twice just repeats the work here, where the game logs an error for an already
        /// destroyed thing; DeSpawn also only drops the thing from the map's list of things.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            DeSpawn();
            Destroyed = true;
        }

        /// <summary>Takes count off the stack as a new thing, or the whole thing when count covers it.</summary>
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                DeSpawn();
                return this;
            }

            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }

        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            // Rotation is not saved in this stub, so a loaded thing faces south, while the game
            // saves the rotation along with the position.
            Scribe_Values.Look(ref Position, "pos");
        }

        public override string ToString() => ThingID;
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostExposeData()
        {
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake() => InitializeComps();

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }

            comps.ForEach(c => c.PostExposeData());
        }

        private void InitializeComps()
        {
            comps = def.comps.Select(p =>
            {
                var comp = (ThingComp)System.Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                return comp;
            }).ToList();
        }
    }

    public class Building : ThingWithComps
    {
        /// <summary>
        /// The offset is added unturned, so it points the same way for every rotation, while the
        /// game turns it by the building's rotation.
        /// </summary>
        public IntVec3 InteractionCell => def.hasInteractionCell ? Position + def.interactionCellOffset : Position;
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;

        public override string LabelShortCap => InnerPawn == null ? base.LabelShortCap : InnerPawn.LabelShortCap + " (dead)";

        /// <summary>A destroyed corpse hands its dead pawn to the world, as the game does.</summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
            if (InnerPawn != null)
            {
                InnerPawn.corpse = null;
                Find.WorldPawns.PassToWorld(InnerPawn);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref InnerPawn, "innerPawn");
            if (Scribe.mode == LoadSaveMode.LoadingVars && InnerPawn != null)
            {
                InnerPawn.corpse = this;
            }
        }
    }

    public struct DamageInfo
    {
    }

    public class Hediff
    {
    }

    public enum PawnPosture { Standing, LayingOnGroundFaceUp }

    public class NameTriple
    {
        private readonly string first, nick, last;

        public NameTriple(string first, string nick, string last)
        {
            this.first = first;
            this.nick = nick;
            this.last = last;
        }

        public string ToStringShort => nick;

        public string ToStringFull => first.NullOrEmpty() ? nick
            : nick == first || nick == last ? first + " " + last : first + " '" + nick + "' " + last;

        /// <summary>"First 'Nick' Last", "First Last" (nick is the first) or one word (nick only).</summary>
        public static NameTriple FromString(string rawName)
        {
            Match quoted = Regex.Match(rawName.Trim(), "^(\\S+) '(.+)' (.+)$");
            if (quoted.Success)
            {
                return new NameTriple(quoted.Groups[1].Value, quoted.Groups[2].Value, quoted.Groups[3].Value);
            }

            string[] parts = rawName.Trim().Split(new[] { ' ' }, 2);
            return parts.Length == 1 ? new NameTriple(string.Empty, parts[0], string.Empty) : new NameTriple(parts[0], parts[0], parts[1]);
        }

        public override string ToString() => ToStringFull;
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public NameTriple Name;
        public Faction Faction;
        internal Corpse corpse;
        private bool dead;
        private bool discarded;
        public readonly Pawn_StoryTracker story = new Pawn_StoryTracker();
        public readonly Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public readonly Pawn_AgeTracker ageTracker;
        public readonly Pawn_WorkSettings workSettings;
        public readonly Pawn_PlayerSettings playerSettings = new Pawn_PlayerSettings();
        public readonly Pawn_EquipmentTracker equipment;
        public readonly Pawn_InventoryTracker inventory;
        public readonly Pawn_ApparelTracker apparel;
        public readonly Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_PathFollower pather;
        public Pawn_RopeTracker roping;
        public readonly Pawn_DrawTracker Drawer;

        public Pawn()
        {
            ageTracker = new Pawn_AgeTracker(this);
            workSettings = new Pawn_WorkSettings(this);
            equipment = new Pawn_EquipmentTracker(this);
            inventory = new Pawn_InventoryTracker(this);
            apparel = new Pawn_ApparelTracker(this);
            Drawer = new Pawn_DrawTracker(this);
        }

        public bool Dead => dead;
        public bool Discarded => discarded;
        public Corpse Corpse => dead ? corpse : null;
        public bool Crawling => false;
        public bool Swimming => false;
        public Job CurJob { get; set; }
        public Verb CurrentEffectiveVerb { get; set; }
        public override string LabelShortCap => Name?.ToStringShort ?? base.LabelShortCap;
        public override IntVec3 PositionHeld => Corpse?.Spawned == true ? Corpse.Position : Position;
        public override Map MapHeld => Corpse?.Spawned == true ? Corpse.Map : Map;

        public PawnPosture GetPosture() => dead ? PawnPosture.LayingOnGroundFaceUp : PawnPosture.Standing;

        public bool WorkTagIsDisabled(WorkTags tags) => (story.DisabledWorkTags & tags) != 0;

        public bool WorkTypeIsDisabled(WorkTypeDef workType) => WorkTagIsDisabled(workType.workTags);

        /// <summary>Disabled work is read from the backstories each time, so there is no cache to clear.</summary>
        public void Notify_DisabledWorkTypesChanged()
        {
        }

        /// <summary>A spawned pawn leaves a corpse holding it, and its gear, on its cell.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (dead)
            {
                return;
            }

            dead = true;
            if (!Spawned)
            {
                Find.WorldPawns.PassToWorld(this);
                return;
            }

            Map map = Map;
            DeSpawn();
            corpse = (Corpse)ThingMaker.MakeThing(def.race.corpseDef);
            corpse.InnerPawn = this;
            GenSpawn.Spawn(corpse, Position, map);
        }

        internal void Resurrect()
        {
            dead = false;
            corpse = null;
        }

        public void Discard(bool silentlyRemoveReferences = false)
        {
            discarded = true;
            Destroy();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            string name = Name?.ToStringFull;
            Scribe_Values.Look(ref name, "name");
            // Only whether the pawn is the player's is kept, so any other faction loads as null,
            // while the game saves the faction as a reference.
            bool ofPlayer = Faction == Faction.OfPlayer;
            Scribe_Values.Look(ref ofPlayer, "ofPlayer");
            Scribe_Values.Look(ref dead, "dead");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Name = name == null ? null : NameTriple.FromString(name);
                Faction = ofPlayer ? Faction.OfPlayer : null;
            }

            foreach (var (tracker, label) in new (IExposable, string)[]
            {
                (story, "story"), (skills, "skills"), (ageTracker, "ageTracker"), (playerSettings, "playerSettings"),
                (equipment, "equipment"), (inventory, "inventory"), (apparel, "apparel"),
            })
            {
                Scribe.ExposeChild(tracker, label);
            }
        }
    }

    public class Pawn_AgeTracker : IExposable
    {
        public const long TicksPerYear = 3600000L;
        private readonly Pawn pawn;
        private long ageBiologicalTicks, ageChronologicalTicks;

        public Pawn_AgeTracker(Pawn pawn) { this.pawn = pawn; }

        public long AgeBiologicalTicks { get => ageBiologicalTicks; set => ageBiologicalTicks = value; }
        public long AgeChronologicalTicks { get => ageChronologicalTicks; set => ageChronologicalTicks = value; }
        public int AgeBiologicalYears => (int)(ageBiologicalTicks / TicksPerYear);

        /// <summary>The last life stage of the race whose minimum age the pawn has reached.</summary>
        public int CurLifeStageIndex
        {
            get
            {
                List<LifeStageAge> stages = pawn.def.race.lifeStageAges;
                int index = 0;
                for (int i = 0; i < stages.Count; i++)
                {
                    if (AgeBiologicalYears >= stages[i].minAge)
                    {
                        index = i;
                    }
                }

                return index;
            }
        }

        public LifeStageDef CurLifeStage => pawn.def.race.lifeStageAges.ElementAtOrDefault(CurLifeStageIndex)?.def;

        public void ExposeData()
        {
            Scribe_Values.Look(ref ageBiologicalTicks, "biological");
            Scribe_Values.Look(ref ageChronologicalTicks, "chronological");
        }
    }

    public class Pawn_EquipmentTracker : IExposable
    {
        private readonly Pawn pawn;
        private List<ThingWithComps> equipment = new List<ThingWithComps>();

        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }

        public ThingWithComps Primary => equipment.FirstOrDefault();

        public void AddEquipment(ThingWithComps eq) => equipment.Add(eq);

        public void DestroyAllEquipment(DestroyMode mode = DestroyMode.Vanish)
        {
            equipment.ForEach(e => e.Destroy(mode));
            equipment.Clear();
        }

        public void DropAllEquipment(IntVec3 pos, bool forbid = true, bool rememberPrimary = false)
        {
            equipment.ForEach(e => GenSpawn.Spawn(e, pos, pawn.MapHeld));
            equipment.Clear();
        }

        public void ExposeData() => Scribe_Collections.Look(ref equipment, "equipment", LookMode.Deep);
    }

    public class Pawn_InventoryTracker : IExposable
    {
        private readonly Pawn pawn;
        public List<Thing> innerContainer = new List<Thing>();

        public Pawn_InventoryTracker(Pawn pawn) { this.pawn = pawn; }

        public void DestroyAll(DestroyMode mode = DestroyMode.Vanish)
        {
            innerContainer.ForEach(t => t.Destroy(mode));
            innerContainer.Clear();
        }

        public void DropAllNearPawn(IntVec3 pos, bool forbid = false, bool unforbid = false)
        {
            innerContainer.ForEach(t => GenSpawn.Spawn(t, pos, pawn.MapHeld));
            innerContainer.Clear();
        }

        public void ExposeData() => Scribe_Collections.Look(ref innerContainer, "innerContainer", LookMode.Deep);
    }

    public class Pawn_StanceTracker
    {
        public Stance curStance = new Stance_Mobile();

        /// <summary>The game draws the busy stance's progress here; the stand-in draws nothing.</summary>
        public void StanceTrackerDraw()
        {
        }
    }

    public class Pawn_RopeTracker
    {
        /// <summary>
        /// Draws nothing in this stub, while the game draws ropes to the animals the pawn leads.
        /// </summary>
        public void RopingDraw()
        {
        }
    }

    public class Pawn_DrawTracker
    {
        public readonly PawnRenderer renderer;

        public Pawn_DrawTracker(Pawn pawn) { renderer = new PawnRenderer(pawn); }
    }

    public abstract class Stance
    {
    }

    public class Stance_Mobile : Stance
    {
    }

    public class Stance_Busy : Stance
    {
        public bool neverAimWeapon;
        public LocalTargetInfo focusTarg;
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;

        public bool HasThing => Thing != null;
        public bool IsValid => HasThing || Cell.IsValid;
    }

    public class Verb
    {
        public float? AimAngleOverride;
    }

    public static class PawnGenerator
    {
        /// <summary>A pawn of the kind's race with a name, backstories, random skills and age, and the kind's gear.</summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.Faction = faction;
            pawn.Name = new NameTriple(string.Empty, kindDef.LabelCap.Replace(" ", string.Empty) + pawn.thingIDNumber, string.Empty);
            int years = Rand.RangeInclusive(20, 50);
            pawn.ageTracker.AgeBiologicalTicks = years * Pawn_AgeTracker.TicksPerYear;
            pawn.ageTracker.AgeChronologicalTicks = pawn.ageTracker.AgeBiologicalTicks;
            List<BackstoryDef> backstories = DefDatabase<BackstoryDef>.AllDefsListForReading;
            pawn.story.Childhood = Rand.Element(backstories.Where(b => b.slot == BackstorySlot.Childhood).ToList());
            pawn.story.Adulthood = Rand.Element(backstories.Where(b => b.slot == BackstorySlot.Adulthood).ToList());
            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefsListForReading)
            {
                pawn.skills.skills.Add(new SkillRecord { def = skill, Level = Rand.RangeInclusive(0, 10), passion = (Passion)Rand.RangeInclusive(0, 2) });
            }

            pawn.workSettings.EnableAndInitialize();
            if (faction == Faction.OfPlayer)
            {
                pawn.playerSettings.joinTick = Find.TickManager.TicksGame;
            }

            ThingDef weapon = Rand.Element(DefDatabase<ThingDef>.AllDefsListForReading
                .Where(d => d.weaponTags != null && kindDef.weaponTags != null && d.weaponTags.Intersect(kindDef.weaponTags).Any()).ToList());
            if (weapon != null)
            {
                pawn.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(weapon));
            }

            foreach (ThingDefCountClass entry in kindDef.fixedInventory ?? new List<ThingDefCountClass>())
            {
                Thing thing = ThingMaker.MakeThing(entry.thingDef);
                thing.stackCount = entry.count;
                pawn.inventory.innerContainer.Add(thing);
            }

            foreach (ThingDef apparelDef in kindDef.apparelRequired ?? new List<ThingDef>())
            {
                pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(apparelDef));
            }

            return pawn;
        }
    }
}

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
    }

    public class Pawn_PathFollower
    {
        public void PatherDraw()
        {
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class CompPowerTrader : ThingComp
    {
        private bool powerOn;

        public bool PowerOn { get => powerOn; set => powerOn = value; }

        /// <summary>The stand-in has no power net to work the state out after loading, so it saves it.</summary>
        public override void PostExposeData() => Scribe_Values.Look(ref powerOn, "powerOn");
    }

    public class Apparel : ThingWithComps
    {
    }

    public class Pawn_StoryTracker : IExposable
    {
        public BackstoryDef Childhood;
        public BackstoryDef Adulthood;

        public string title => (Adulthood ?? Childhood)?.title;

        public WorkTags DisabledWorkTags => (Childhood?.workDisables ?? WorkTags.None) | (Adulthood?.workDisables ?? WorkTags.None);

        public void ExposeData()
        {
            Scribe_Defs.Look(ref Childhood, "childhood");
            Scribe_Defs.Look(ref Adulthood, "adulthood");
        }
    }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        public Passion passion;
        private int levelInt;

        public int Level { get => levelInt; set => levelInt = value; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref passion, "passion");
        }
    }

    public class Pawn_SkillTracker : IExposable
    {
        public List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);

        public void ExposeData() => Scribe_Collections.Look(ref skills, "skills", LookMode.Deep);
    }

    public class Pawn_WorkSettings
    {
        private readonly Pawn pawn;
        private readonly Dictionary<WorkTypeDef, int> priorities = new Dictionary<WorkTypeDef, int>();

        public Pawn_WorkSettings(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Every work type the pawn can do gets the default priority 3; disabled ones get 0.</summary>
        public void EnableAndInitialize()
        {
            foreach (WorkTypeDef workType in DefDatabase<WorkTypeDef>.AllDefsListForReading)
            {
                priorities[workType] = pawn.WorkTypeIsDisabled(workType) ? 0 : 3;
            }
        }
    }

    public class Pawn_PlayerSettings : IExposable
    {
        public int joinTick = -1;

        /// <summary>The game resets area and medical settings here; the stand-in keeps none.</summary>
        public void Notify_FactionChanged()
        {
        }

        public void ExposeData() => Scribe_Values.Look(ref joinTick, "joinTick", -1);
    }

    public class Pawn_ApparelTracker : IExposable
    {
        private readonly Pawn pawn;
        private List<Apparel> wornApparel = new List<Apparel>();

        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }

        public List<Apparel> WornApparel => wornApparel;

        /// <summary>
        /// Only adds the item, so clashing layers and duplicates can be worn together, while the
        /// game first takes off whatever the new apparel conflicts with.
        /// </summary>
        public void Wear(Apparel apparel) => wornApparel.Add(apparel);

        public bool TryDrop(Apparel ap, out Apparel resultingAp, IntVec3 pos, bool forbid = true)
        {
            resultingAp = wornApparel.Remove(ap) ? ap : null;
            if (resultingAp != null)
            {
                GenSpawn.Spawn(ap, pos, pawn.MapHeld);
            }

            return resultingAp != null;
        }

        public void ExposeData() => Scribe_Collections.Look(ref wornApparel, "wornApparel", LookMode.Deep);
    }

    public class ResurrectionParams
    {
        public bool removeDiedThoughts;
        public bool restoreMissingParts;
        public bool noLord;
        public bool dontSpawn;
    }

    public static class ResurrectionUtility
    {
        /// <summary>Brings a dead pawn back; one whose corpse lies on a map stands up there unless dontSpawn.</summary>
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            if (!pawn.Dead || pawn.Discarded)
            {
                return false;
            }

            Corpse corpse = pawn.Corpse;
            pawn.Resurrect();
            if (corpse != null && corpse.Spawned)
            {
                Map map = corpse.Map;
                pawn.Position = corpse.Position;
                corpse.InnerPawn = null;
                corpse.Destroy();
                if (!(parms?.dontSpawn ?? false))
                {
                    GenSpawn.Spawn(pawn, pawn.Position, map);
                }
            }

            return true;
        }
    }
}
