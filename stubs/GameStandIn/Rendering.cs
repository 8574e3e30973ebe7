// Stand-in for the game: the pawn renderer, portraits, graphics and textures. Nothing is drawn; each
// draw is recorded in GenDraw.Drawn, and textures are read from the running mods' Textures folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum RotDrawMode { Fresh, Rotting, Dessicated }

    public enum PawnHealthState { Down, Dead, Mobile }

    [Flags]
    public enum PawnRenderFlags
    {
        None = 0,
        Portrait = 1,
        Invisible = 2,
        DrawNow = 4,
        Cache = 8,
        NeverAimWeapon = 16,
    }

    public static class PawnRenderFlagsExtension
    {
        public static bool FlagSet(this PawnRenderFlags flags, PawnRenderFlags flag) => (flags & flag) != 0;
    }

    public struct PawnDrawParms
    {
        public Matrix4x4 matrix;
        public Rot4 facing;
        public RotDrawMode rotDrawMode;
        public PawnPosture posture;
        public PawnRenderFlags flags;
        public bool dead;
        public bool crawling;
        public bool swimming;

        public bool DrawNow => flags.FlagSet(PawnRenderFlags.DrawNow);
        public bool Portrait => flags.FlagSet(PawnRenderFlags.Portrait);

        public static PawnDrawParms DefaultFor(Pawn pawn) => new PawnDrawParms
        {
            matrix = Matrix4x4.TRS(pawn.DrawPos, Quaternion.identity, Vector3.one),
            facing = pawn.Rotation,
            dead = pawn.Dead,
        };
    }

    /// <summary>
    /// The game draws a pawn from layered nodes; this stand-in's own draw records one entry per
    /// call, marked "original", so that a patch's fallback to it can be seen.
    /// </summary>
    public class PawnRenderer
    {
        private readonly Pawn pawn;

        public PawnRenderer(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Always gives Fresh in this stub, so rotting and dessicated pawns are never asked for,
        /// while the game works the mode out from how far the pawn's corpse has rotted.
        /// </summary>
        public RotDrawMode CurRotDrawMode => RotDrawMode.Fresh;

        // The stand-in keeps no graphics to build or drop.
        public void EnsureGraphicsInitialized() { }

        /// <summary>
        /// Does nothing in this stub, unlike the game, where it marks the pawn's graphics to be
        /// rebuilt on the next draw.
        /// </summary>
        public void SetAllGraphicsDirty() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPawnAt(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false)
        {
            EnsureGraphicsInitialized();
            PreRenderResults results = ParallelGetPreRenderResults(drawLoc, rotOverride, neverAimWeapon, false);
            if (results.draw)
            {
                GenDraw.Record("original RenderPawnAt", pawn.def.defName + " layers", drawLoc, results.parms.facing, false);
            }
        }

        internal void RenderPortrait(Rot4 rotation, Vector3 positionOffset) => RenderCache(rotation, 0f, positionOffset, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderCache(Rot4 rotation, float angle, Vector3 positionOffset, bool portrait)
        {
            EnsureGraphicsInitialized();
            GenDraw.Record("original RenderCache", pawn.def.defName + " layers", positionOffset, rotation, true);
        }

        /// <summary>A pawn is drawn while it, or its corpse, is spawned.</summary>
        private PreRenderResults ParallelGetPreRenderResults(Vector3 drawLoc, Rot4? rotOverride, bool neverAimWeapon, bool disableCache)
        {
            PawnDrawParms parms = PawnDrawParms.DefaultFor(pawn);
            parms.matrix = Matrix4x4.TRS(drawLoc, Quaternion.identity, Vector3.one);
            parms.facing = rotOverride ?? pawn.Rotation;
            parms.posture = pawn.GetPosture();
            parms.rotDrawMode = CurRotDrawMode;
            parms.flags = neverAimWeapon ? PawnRenderFlags.NeverAimWeapon : PawnRenderFlags.None;
            return new PreRenderResults { valid = true, draw = pawn.Spawned || (pawn.Corpse?.Spawned ?? false), parms = parms };
        }

        private struct PreRenderResults
        {
            public bool valid;
            public bool draw;
            public PawnDrawParms parms;
        }
    }

    /// <summary>Portraits are rendered when first asked for, and again after SetDirty.</summary>
    public static class PortraitsCache
    {
        private static readonly Dictionary<(Pawn, Rot4), RenderTexture> Cache = new Dictionary<(Pawn, Rot4), RenderTexture>();

        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f,
            bool supersample = true, bool compensateForUIScale = true, bool renderHeadgear = true, bool renderClothes = true,
            Dictionary<Apparel, Color> overrideApparelColors = null, Color? overrideHairColor = null, bool stylingStation = false,
            PawnHealthState? healthState = null)
        {
            // The cache is keyed by pawn and facing alone, so a later call with another size,
            // offset, zoom or headgear setting gets the first texture back; the game keys
            // portraits by those settings too.
            if (!Cache.TryGetValue((pawn, rotation), out RenderTexture texture))
            {
                pawn.Drawer.renderer.RenderPortrait(rotation, cameraOffset);
                texture = new RenderTexture((int)size.x, (int)size.y, 24) { name = "Portrait of " + pawn.ThingID + " " + rotation };
                Cache[(pawn, rotation)] = texture;
            }

            return texture;
        }

        public static void SetDirty(Pawn pawn)
        {
            foreach ((Pawn, Rot4) key in Cache.Keys.Where(k => k.Item1 == pawn).ToList())
            {
                Cache.Remove(key);
            }
        }
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
        private Graphic cachedGraphic;

        /// <summary>Null without a class or a texture path.</summary>
        public Graphic Graphic
        {
            get
            {
                if (cachedGraphic == null && graphicClass != null && !texPath.NullOrEmpty())
                {
                    cachedGraphic = (Graphic)Activator.CreateInstance(graphicClass);
                    cachedGraphic.Init(texPath);
                }

                return cachedGraphic;
            }
        }

        /// <summary>The stand-in has no colours, so every thing shares the one graphic.</summary>
        public Graphic GraphicColoredFor(Thing t) => Graphic;

        public void CopyFrom(GraphicData other)
        {
            texPath = other.texPath;
            graphicClass = other.graphicClass;
        }
    }

    public class Graphic
    {
        private static readonly Mesh Plane = new Mesh { name = "Plane" };
        public string path;

        /// <summary>Pawns in the stand-in cast no shadows.</summary>
        public Graphic ShadowGraphic => null;

        /// <summary>
        /// Builds a new material on every read, while the game's graphics keep the material made
        /// when they are set up.
        /// </summary>
        public virtual Material MatSingle => new Material(ContentFinder<Texture2D>.Get(path, false) ?? BaseContent.BadTex);

        public virtual void Init(string path) => this.path = path;

        public virtual Material MatAt(Rot4 rot, Thing thing = null) => MatSingle;

        public Mesh MeshAt(Rot4 rot) => Plane;

        public Vector3 DrawOffset(Rot4 rot) => Vector3.zero;

        public Quaternion QuatFromRot(Rot4 rot) => Quaternion.identity;

        public void DrawWorker(Vector3 loc, Rot4 rot, ThingDef thingDef, Thing thing, float extraRotation) =>
            GenDraw.DrawMeshNowOrLater(MeshAt(rot), loc, QuatFromRot(rot), MatAt(rot, thing), false);
    }

    /// <summary>One material a facing, from path_north, _east, _south and _west, kept by Rot4.AsInt.</summary>
    public class Graphic_Multi : Graphic
    {
        private Material[] mats;

        public override Material MatSingle => mats[2];

        public override void Init(string path)
        {
            base.Init(path);
            // A facing without its own texture gets BadTex here, where the game borrows another
            // facing's texture instead.
            mats = new[] { "_north", "_east", "_south", "_west" }
                .Select(suffix => new Material(ContentFinder<Texture2D>.Get(path + suffix, false) ?? BaseContent.BadTex))
                .ToArray();
        }

        public override Material MatAt(Rot4 rot, Thing thing = null) => mats[rot.AsInt];
    }

    public sealed class DrawRecord
    {
        public string Path;
        public string Material;
        public Vector3 Loc;
        public Rot4? Facing;
        public bool DrawNow;

        public override string ToString() => Path + ": " + Material + " at " + Loc + (Facing.HasValue ? " facing " + Facing : string.Empty) + (DrawNow ? " now" : string.Empty);
    }

    public static class GenDraw
    {
        public static readonly List<DrawRecord> Drawn = new List<DrawRecord>();

        public static void DrawMeshNowOrLater(Mesh mesh, Vector3 loc, Quaternion quat, Material mat, bool drawNow) =>
            Record("DrawMeshNowOrLater", mat?.name, loc, null, drawNow);

        internal static void Record(string path, string material, Vector3 loc, Rot4? facing, bool drawNow) =>
            Drawn.Add(new DrawRecord { Path = path, Material = material, Loc = loc, Facing = facing, DrawNow = drawNow });
    }

    public static class PawnRenderUtility
    {
        public static float AltitudeForLayer(float layer) => layer * 0.0004f;

        /// <summary>The stand-in has no drafting, so every weapon is carried openly.</summary>
        public static bool CarryWeaponOpenly(Pawn pawn) => true;

        public static void DrawEquipmentAiming(Thing eq, Vector3 drawLoc, float aimAngle) =>
            GenDraw.Record("DrawEquipmentAiming", eq.def.defName, drawLoc, null, false);

        public static void DrawCarriedWeapon(ThingWithComps eq, Vector3 drawLoc, Rot4 facing, float equipmentDrawDistanceFactor) =>
            GenDraw.Record("DrawCarriedWeapon", eq.def.defName, drawLoc, facing, false);
    }

    public static class Vector3Utility
    {
        public static Vector3 WithYOffset(this Vector3 v, float offset) => new Vector3(v.x, v.y + offset, v.z);

        public static float MagnitudeHorizontalSquared(this Vector3 v) => v.x * v.x + v.z * v.z;

        /// <summary>Degrees clockwise from north (+z), as seen from above.</summary>
        public static float AngleFlat(this Vector3 v) => v.x == 0f && v.z == 0f ? 0f : (float)(Math.Atan2(v.x, v.z) * 180.0 / Math.PI + 360.0) % 360f;

        public static Vector3 RotatedBy(this Vector3 v, float angle) => Quaternion.AngleAxis(angle, Vector3.up) * v;
    }

    public static class LoadedModManager
    {
        /// <summary>Filled by whoever loads the mods.</summary>
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Reads Textures/path.png of the first running mod that has it; only its size is kept.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (ModContentPack mod in LoadedModManager.RunningMods)
            {
                string file = Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                // Only Texture2D is ever found in this stub, and any other type gives null and
                // logs, unlike the game's ContentFinder, which also loads sounds and other assets.
                if (typeof(T) == typeof(Texture2D) && File.Exists(file))
                {
                    byte[] header = File.ReadAllBytes(file).Take(24).ToArray();
                    return new Texture2D(BigEndian(header, 16), BigEndian(header, 20)) { name = itemPath } as T;
                }
            }

            if (reportFailure)
            {
                Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            }

            return null;
        }

        private static int BigEndian(byte[] bytes, int at) => bytes.Length < at + 4 ? 0 : (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
    }

    [StaticConstructorOnStartup]
    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D(64, 64) { name = "BadTex" };
    }
}
