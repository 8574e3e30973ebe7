// Stand-in for the game: the game object, its components, maps, world pawns, ticks and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Error(string text) => Add("Error: " + text);

        public static void Warning(string text) => Add("Warning: " + text);

        private static void Add(string text)
        {
            Messages.Add(text);
            Console.Error.WriteLine(text);
        }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static Game Game;

        public static ProgramState ProgramState => Game == null ? ProgramState.Entry : ProgramState.Playing;
    }

    public static class Prefs
    {
        public static bool DevMode { get; set; }
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed { set => random = new Random(value); }

        /// <summary>Both ends included.</summary>
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);

        public static bool Chance(float chance) => random.NextDouble() < chance;

        public static T Element<T>(IList<T> list) => list.Count == 0 ? default : list[random.Next(list.Count)];
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public readonly List<Map> Maps = new List<Map>();
        public readonly TickManager tickManager = new TickManager();
        public readonly WorldPawns worldPawns = new WorldPawns();
        public readonly WindowStack windowStack = new WindowStack();
        public readonly Faction playerFaction = new Faction { Name = "Player colony" };
        public int nextThingID;

        /// <summary>Every GameComponent subclass with a (Game) constructor is made, as the game does.</summary>
        public Game()
        {
            Current.Game = this;
            foreach (Type type in GenTypes.AllTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (type.GetConstructor(new[] { typeof(Game) }) != null)
                {
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextThingID, "nextThingID");
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            List<Map> maps = Maps.ToList();
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            List<Pawn> pawns = worldPawns.AllPawnsAliveOrDead.ToList();
            Scribe_Collections.Look(ref pawns, "worldPawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Maps.AddRange(maps);
                pawns.ForEach(worldPawns.PassToWorld);
            }

            foreach (GameComponent component in components)
            {
                Scribe.ExposeChild(component, component.GetType().Name);
            }
        }

        /// <summary>Saves the maps' things and pawns, the world pawns and the components.</summary>
        public void Save(string path) => Scribe.Save(this, "game", path);

        /// <summary>Loads a saved game into a new Game, with references resolved by ThingID.</summary>
        public static Game Load(string path)
        {
            var game = new Game();
            Scribe.Load(game, path);
            return game;
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public class TickManager
    {
        public int ticksGame;

        public int TicksGame => ticksGame;

        /// <summary>
        /// Only the tick counter and the game components advance. The game also ticks each map and
        /// the things on it, and nothing here does that.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGame++;
            Current.Game.components.ToList().ForEach(c => c.GameComponentTick());
        }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static WindowStack WindowStack => Current.Game.windowStack;
        public static WorldPawns WorldPawns => Current.Game.worldPawns;
        public static List<Map> Maps => Current.Game.Maps;
        /// <summary>
        /// The first map stands in for the current one. The game keeps an index of the map being
        /// shown instead.
        /// </summary>
        public static Map CurrentMap => Maps.FirstOrDefault();
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397 + y) * 397 + z;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        private readonly byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(rot & 3); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public int AsInt => rotInt;
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 other) => rotInt == other.rotInt;
        public override bool Equals(object obj) => obj is Rot4 other && Equals(other);
        public override int GetHashCode() => rotInt;
        public override string ToString() => new[] { "North", "East", "South", "West" }[rotInt];
    }

    public class Map : IExposable
    {
        public IntVec3 Size = new IntVec3(30, 1, 30);
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapPawns mapPawns;

        public Map() { mapPawns = new MapPawns(this); }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Size, "size");
            List<Thing> things = listerThings.AllThings.ToList();
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                things.ForEach(t => GenSpawn.Spawn(t, t.Position, this));
            }
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawns => map.listerThings.AllThings.OfType<Pawn>().ToList();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = Current.Game.nextThingID++;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// This only sets position and map and adds the thing to the lister. The game's Spawn also
        /// calls the thing's SpawnSetup and registers it with the map's trackers, and this stub
        /// does neither.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            map.listerThings.AllThings.Add(thing);
            return thing;
        }
    }

    public static class CellFinder
    {
        /// <summary>A random in-bounds cell within the radius that no building stands on.</summary>
        public static bool TryRandomClosewalkCellNear(IntVec3 root, Map map, int radius, out IntVec3 result)
        {
            var cells = new List<IntVec3>();
            for (int x = root.x - radius; x <= root.x + radius; x++)
            {
                for (int z = root.z - radius; z <= root.z + radius; z++)
                {
                    var cell = new IntVec3(x, 0, z);
                    if (cell.InBounds(map) && !map.listerThings.AllThings.Any(t => t is Building && t.Position == cell))
                    {
                        cells.Add(cell);
                    }
                }
            }

            result = cells.Count == 0 ? IntVec3.Invalid : Rand.Element(cells);
            return cells.Count > 0;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction
    {
        public string Name;

        public static Faction OfPlayer => Current.Game.playerFaction;
    }

    public static class Messages
    {
        public static readonly List<string> Sent = new List<string>();

        /// <summary>
        /// The look target and the historical flag are ignored. The text is only recorded in Sent
        /// as "def: text", while the game shows it on screen.
        /// </summary>
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) =>
            Sent.Add(def + ": " + text);
    }
}

namespace RimWorld.Planet
{
    using Verse;

    public class WorldPawns
    {
        private readonly List<Pawn> pawns = new List<Pawn>();

        public IEnumerable<Pawn> AllPawnsAliveOrDead => pawns;

        public bool Contains(Pawn pawn) => pawns.Contains(pawn);

        public void PassToWorld(Pawn pawn)
        {
            if (!pawns.Contains(pawn))
            {
                pawns.Add(pawn);
            }
        }

        public void RemovePawn(Pawn pawn) => pawns.Remove(pawn);

        public void RemoveAndDiscardPawnViaGC(Pawn pawn)
        {
            RemovePawn(pawn);
            pawn.Discard();
        }
    }
}
