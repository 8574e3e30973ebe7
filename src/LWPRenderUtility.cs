/*
 * Decides which pawn kinds count as integrated and draws those pawns from a single body graphic
 * instead of layered parts. TryDrawIntegratedPawn resolves the body graphic from the kind's life
 * stages, draws it with the facing's material and a shadow, then draws the primary weapon, either
 * aimed or carried. It returns true when it has handled the pawn and false when the caller should
 * draw it another way. Portrait draw parameters and cached preview textures are built here too.
 */
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace LimworldPawnMod
{
    public static class LWPRenderUtility
    {
        /// <summary>
        /// Looked for in a kind's weaponTags list, not in its mod extensions.
        /// </summary>
        public const string IntegratedPawnTag = "LWP_LimworldIntegratedPawn";

        private static readonly Vector3 PortraitOffset = new Vector3(0f, 0f, 0.1f);
        /// <summary>
        /// Reads the private material array of Graphic_Multi by reflection; when the field is
        /// absent this is null and the west-facing override below is skipped.
        /// </summary>
        private static readonly FieldInfo GraphicMultiMatsField = typeof(Graphic_Multi).GetField("mats", BindingFlags.Instance | BindingFlags.NonPublic);
        private const float PortraitZoom = 1.35f;

        public static bool IsIntegratedPawnKind(PawnKindDef kindDef)
        {
            if (kindDef == null)
            {
                return false;
            }

            if (kindDef.GetModExtension<LWPRecruitTemplateDefExtension>() != null)
            {
                return true;
            }

            return kindDef.weaponTags != null && kindDef.weaponTags.Contains(IntegratedPawnTag);
        }

        public static LWPRecruitTemplateDefExtension GetTemplateExtension(PawnKindDef kindDef)
        {
            return kindDef?.GetModExtension<LWPRecruitTemplateDefExtension>();
        }

        public static bool ShouldUseIntegratedRenderer(Pawn pawn)
        {
            return pawn != null && IsIntegratedPawnKind(pawn.kindDef);
        }

        /// <summary>
        /// An invisible pawn counts as handled with nothing drawn. A missing body graphic logs a
        /// warning and returns false, on every call where it happens.
        /// </summary>
        public static bool TryDrawIntegratedPawn(Pawn pawn, PawnDrawParms parms)
        {
            if (!ShouldUseIntegratedRenderer(pawn))
            {
                return false;
            }

            if (parms.flags.FlagSet(PawnRenderFlags.Invisible))
            {
                return true;
            }

            GraphicData bodyGraphicData = ResolveGraphicData(pawn);
            if (bodyGraphicData == null || bodyGraphicData.Graphic == null)
            {
                Log.Warning("[LimworldPawnMod] Missing body graphic data for marked pawn " + pawn + ".");
                return false;
            }

            Graphic graphic = bodyGraphicData.GraphicColoredFor(pawn);
            Rot4 facing = parms.facing;
            // The weapon is positioned from the matrix translation alone, without the graphic's
            // per-facing offset that the body uses.
            Vector3 rootLoc = parms.matrix.MultiplyPoint3x4(Vector3.zero);
            Vector3 drawLoc = rootLoc + graphic.DrawOffset(facing);
            Quaternion quat = parms.matrix.rotation * graphic.QuatFromRot(facing);
            Material material = GetIntegratedMaterial(graphic, facing, pawn);

            GenDraw.DrawMeshNowOrLater(graphic.MeshAt(facing), drawLoc, quat, material, parms.DrawNow);
            if (!parms.Portrait)
            {
                // Shadows are drawn only outside portraits.
                graphic.ShadowGraphic?.DrawWorker(drawLoc, facing, pawn.def, pawn, 0f);
            }

            DrawWeaponIfNeeded(pawn, rootLoc, parms);
            return true;
        }

        /// <summary>
        /// The matrix combines the caller's offset with the current life stage's body offset and
        /// rotates by angle about the up axis. Flags are always DrawNow and Cache, with Portrait
        /// added only on request.
        /// </summary>
        public static PawnDrawParms BuildPortraitParms(Pawn pawn, Rot4 rotation, float angle, Vector3 positionOffset, bool portrait)
        {
            PawnDrawParms parms = PawnDrawParms.DefaultFor(pawn);
            parms.matrix = Matrix4x4.TRS(positionOffset + GetBodyDrawOffset(pawn), Quaternion.AngleAxis(angle, Vector3.up), Vector3.one);
            parms.facing = rotation;
            parms.rotDrawMode = pawn.Drawer.renderer.CurRotDrawMode;
            parms.posture = pawn.GetPosture();
            parms.flags = PawnRenderFlags.DrawNow | PawnRenderFlags.Cache;
            parms.dead = pawn.Dead;
            parms.crawling = pawn.Crawling;
            parms.swimming = pawn.Swimming;

            if (portrait)
            {
                parms.flags |= PawnRenderFlags.Portrait;
            }

            return parms;
        }

        public static RenderTexture GetPreviewTexture(Pawn pawn, Vector2 size, Rot4 rotation)
        {
            // Uses the cache with a fixed small upward offset and a 1.35 zoom.
            return PortraitsCache.Get(pawn, size, rotation, PortraitOffset, PortraitZoom, true, true, false);
        }

        /// <summary>
        /// When facing west on a Graphic_Multi, the fourth stored material, at index 3, replaces
        /// MatAt's result if it exists and is not null; otherwise MatAt's material is used.
        /// </summary>
        private static Material GetIntegratedMaterial(Graphic graphic, Rot4 facing, Pawn pawn)
        {
            Material material = graphic.MatAt(facing, pawn);
            if (graphic is Graphic_Multi graphicMulti
                && facing == Rot4.West
                && GraphicMultiMatsField != null
                && GraphicMultiMatsField.GetValue(graphicMulti) is Material[] mats)
            {
                if (mats.Length >= 4 && mats[3] != null)
                {
                    return mats[3];
                }
            }

            return material;
        }

        /// <summary>
        /// Takes the current life stage's graphic, with the index clamped into the list: 3 stages
        /// and index 5 give stage 2. With an empty list the clamp yields -1, which the range check
        /// rejects. If no graphic is found there, it searches backwards for the last stage that has
        /// one.
        /// </summary>
        private static GraphicData ResolveGraphicData(Pawn pawn)
        {
            GraphicData bodyGraphicData = null;

            if (pawn.ageTracker != null)
            {
                PawnKindDef kindDef = pawn.kindDef;
                if (kindDef?.lifeStages != null)
                {
                    int stageIndex = Mathf.Clamp(pawn.ageTracker.CurLifeStageIndex, 0, kindDef.lifeStages.Count - 1);
                    if (stageIndex >= 0 && stageIndex < kindDef.lifeStages.Count)
                    {
                        bodyGraphicData = kindDef.lifeStages[stageIndex].bodyGraphicData;
                    }
                }
            }

            if (bodyGraphicData == null)
            {
                PawnKindDef kindDef = pawn.kindDef;
                if (kindDef?.lifeStages != null)
                {
                    for (int i = kindDef.lifeStages.Count - 1; i >= 0; i--)
                    {
                        bodyGraphicData = kindDef.lifeStages[i].bodyGraphicData;
                        if (bodyGraphicData != null)
                        {
                            break;
                        }
                    }
                }
            }

            if (bodyGraphicData == null)
            {
                return null;
            }

            if (bodyGraphicData.graphicClass != null)
            {
                return bodyGraphicData;
            }

            // A copy is given Graphic_Multi as its class so the kind's own graphic data stays
            // unchanged.
            GraphicData normalizedGraphicData = new GraphicData();
            normalizedGraphicData.CopyFrom(bodyGraphicData);
            normalizedGraphicData.graphicClass = typeof(Graphic_Multi);
            return normalizedGraphicData;
        }

        private static Vector3 GetBodyDrawOffset(Pawn pawn)
        {
            if (pawn?.ageTracker?.CurLifeStage != null)
            {
                return pawn.ageTracker.CurLifeStage.bodyDrawOffset;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// The weapon is drawn only when the pawn has a current job whose def does not hide
        /// weapons. It is aimed when a busy stance has a valid target and aiming is not suppressed;
        /// a target within 0.001 squared horizontal distance draws nothing. Otherwise the weapon is
        /// drawn carried if it is shown openly.
        /// </summary>
        private static void DrawWeaponIfNeeded(Pawn pawn, Vector3 rootLoc, PawnDrawParms parms)
        {
            if (pawn?.equipment?.Primary == null)
            {
                return;
            }

            Job curJob = pawn.CurJob;
            if (curJob == null || (curJob.def?.neverShowWeapon ?? false))
            {
                return;
            }

            Stance_Busy stanceBusy = pawn.stances?.curStance as Stance_Busy;
            float equipmentDrawDistanceFactor = pawn.ageTracker?.CurLifeStage?.equipmentDrawDistanceFactor ?? 1f;
            Rot4 facing = parms.facing;
            // Layer -10 when facing north places the weapon behind the body; 90 places it in front
            // otherwise.
            Vector3 drawLoc = rootLoc.WithYOffset(PawnRenderUtility.AltitudeForLayer(facing == Rot4.North ? -10f : 90f));

            if (!parms.flags.FlagSet(PawnRenderFlags.NeverAimWeapon) && stanceBusy != null && !stanceBusy.neverAimWeapon && stanceBusy.focusTarg.IsValid)
            {
                Vector3 targetDrawPos = stanceBusy.focusTarg.HasThing ? stanceBusy.focusTarg.Thing.DrawPos : stanceBusy.focusTarg.Cell.ToVector3Shifted();
                if ((targetDrawPos - pawn.DrawPos).MagnitudeHorizontalSquared() <= 0.001f)
                {
                    return;
                }

                float aimAngle = (targetDrawPos - pawn.DrawPos).AngleFlat();
                Verb currentEffectiveVerb = pawn.CurrentEffectiveVerb;
                if (currentEffectiveVerb != null && currentEffectiveVerb.AimAngleOverride.HasValue)
                {
                    aimAngle = currentEffectiveVerb.AimAngleOverride.Value;
                }

                // The weapon sits 0.4 plus the weapon's equippedDistanceOffset along the aim
                // angle, scaled by the life stage factor: an offset of 0.1 with factor 1 gives
                // 0.5.
                drawLoc += new Vector3(0f, 0f, 0.4f + pawn.equipment.Primary.def.equippedDistanceOffset)
                    .RotatedBy(aimAngle) * equipmentDrawDistanceFactor;
                PawnRenderUtility.DrawEquipmentAiming(pawn.equipment.Primary, drawLoc, aimAngle);
                return;
            }

            if (PawnRenderUtility.CarryWeaponOpenly(pawn))
            {
                PawnRenderUtility.DrawCarriedWeapon(pawn.equipment.Primary, drawLoc, facing, equipmentDrawDistanceFactor);
            }
        }
    }
}
