/*
 * Draws qualifying pawns with the mod's integrated renderer in place of the game's own drawing.
 * The Harmony prefix reads the game's private pre-render results by reflection and passes their
 * draw parameters to that renderer. Returning true at any unresolved step lets the original
 * RenderPawnAt run instead.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace LimworldPawnMod.Patches
{
    [HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.RenderPawnAt))]
    public static class PawnRendererRenderPawnAtPatch
    {
        /// <summary>
        /// These are resolved once, when the class is first used, and any of them can be null,
        /// which the prefix checks before use.
        /// </summary>
        private static readonly MethodInfo ParallelGetPreRenderResultsMethod = AccessTools.Method(
            typeof(PawnRenderer),
            "ParallelGetPreRenderResults",
            new[] { typeof(Vector3), typeof(Rot4?), typeof(bool), typeof(bool) });
        private static readonly System.Type PreRenderResultsType = AccessTools.Inner(typeof(PawnRenderer), "PreRenderResults");
        private static readonly FieldInfo DrawField = AccessTools.Field(PreRenderResultsType, "draw");
        private static readonly FieldInfo ParmsField = AccessTools.Field(PreRenderResultsType, "parms");

        public static bool Prefix(PawnRenderer __instance, Pawn ___pawn, Vector3 drawLoc, Rot4? rotOverride, bool neverAimWeapon)
        {
            if (!LWPRenderUtility.ShouldUseIntegratedRenderer(___pawn))
            {
                return true;
            }

            if (ParallelGetPreRenderResultsMethod == null || DrawField == null || ParmsField == null)
            {
                Log.Error("[LimworldPawnMod] Failed to resolve PawnRenderer pre-render reflection hooks.");
                return true;
            }

            __instance.EnsureGraphicsInitialized();

            object preRenderResults = ParallelGetPreRenderResultsMethod.Invoke(__instance, new object[] { drawLoc, rotOverride, neverAimWeapon, true });
            if (preRenderResults == null)
            {
                return true;
            }

            // When the pre-render results say the pawn is not drawn, returning false skips the
            // original as well, so nothing is drawn.
            if (!(bool)DrawField.GetValue(preRenderResults))
            {
                return false;
            }

            PawnDrawParms pawnDrawParms = (PawnDrawParms)ParmsField.GetValue(preRenderResults);
            if (!LWPRenderUtility.TryDrawIntegratedPawn(___pawn, pawnDrawParms))
            {
                return true;
            }

            // Returning false below skips the original, so these overlays are drawn here, and only
            // for spawned, living pawns.
            if (___pawn.Spawned && !___pawn.Dead)
            {
                ___pawn.stances?.StanceTrackerDraw();
                ___pawn.pather?.PatherDraw();
                ___pawn.roping?.RopingDraw();
            }

            return false;
        }
    }
}
