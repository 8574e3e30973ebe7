/*
 * Two Harmony patches for pawns that use the integrated renderer: one runs special death handling
 * after a kill that leaves a corpse, and the other draws the render cache with the integrated
 * renderer.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace LimworldPawnMod.Patches
{
    // ------------------------------------------------------------------
    // Pawn.Kill 后处理：使用集成渲染器的角色死亡时执行特殊死亡处理
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Pawn), "Kill")]
    public static class PawnKillPatch
    {
        public static void Postfix(Pawn __instance, DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // Kill can end without a dead pawn or a corpse, and the handling only runs when both
            // exist.
            if (__instance == null || !__instance.Dead || __instance.Corpse == null) return;
            if (!LWPRenderUtility.ShouldUseIntegratedRenderer(__instance)) return;
            LWPRecruitmentUtility.HandleSpecialPawnDeath(__instance);
        }
    }

    // ------------------------------------------------------------------
    // PawnRenderer.RenderCache 前缀补丁
    // 当角色使用集成渲染器时，尝试用集成渲染器绘制，失败则回退原版
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(PawnRenderer), "RenderCache")]
    public static class PawnRendererRenderCachePatch
    {
        public static bool Prefix(PawnRenderer __instance, Pawn ___pawn,
                                  Rot4 rotation, float angle, Vector3 positionOffset, bool portrait)
        {
            // Pawns not using the integrated renderer continue to the original method unchanged.
            if (!LWPRenderUtility.ShouldUseIntegratedRenderer(___pawn)) return true;

            PawnDrawParms parms = LWPRenderUtility.BuildPortraitParms(___pawn, rotation, angle, positionOffset, portrait);
            // Returning true lets the original RenderCache run when the integrated draw fails, and
            // returning false skips it after a successful draw.
            if (!LWPRenderUtility.TryDrawIntegratedPawn(___pawn, parms))
            {
                return true; // 回退到原版渲染器
            }
            return false; // 已用集成渲染器接管
        }
    }
}
