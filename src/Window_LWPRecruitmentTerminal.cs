/*
 * Runs a pausing, draggable recruitment window tied to one terminal building, which it closes as
 * soon as that building is gone. Each frame it asks the game component for the building's channel
 * templates, keeps the selection valid, and draws a header, a scrollable template list and a
 * detail panel. The detail panel shows a preview pawn that the window generates for the chosen
 * kind, keeps out of the world pawn list, and discards when the selection changes or the window
 * closes. Recruiting calls the utility with the selected kind and closes the window on success; a
 * dev-mode button opens a menu that spawns any listed kind.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace LimworldPawnMod
{
    /// <summary>
    /// Holds the selection and preview state across GUI frames, because DoWindowContents redraws
    /// everything from scratch each frame.
    /// </summary>
    public sealed class Window_LWPRecruitmentTerminal : Window
    {
        // ------------------------------------------------------------------
        // 窗口状态
        // ------------------------------------------------------------------
        private readonly Building_LWPRecruitmentTerminal building;
        /// <summary>
        /// Scroll offsets live in fields so both scroll views keep their position between frames.
        /// </summary>
        private Vector2 listScrollPosition;
        private Vector2 detailScrollPosition;
        /// <summary>
        /// The window owns this generated pawn and must discard it through DisposePreviewPawn
        /// before replacing it or closing.
        /// </summary>
        private Pawn previewPawn;
        private PawnKindDef selectedKindDef;
        /// <summary>
        /// Reset to South whenever a new template is selected.
        /// </summary>
        private Rot4 previewRotation = Rot4.South;

        public Window_LWPRecruitmentTerminal(Building_LWPRecruitmentTerminal building)
        {
            this.building = building;
            // The game stays paused while the window is open, and clicking outside or on the X
            // closes it.
            forcePause = true;
            doCloseX = true;
            closeOnClickedOutside = true;
            draggable = true;
        }

        public override Vector2 InitialSize => new Vector2(1040f, 680f);

        /// <summary>
        /// Called every GUI frame, so the template list and the silver count are fetched again each
        /// time and stay current.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // Closing early here matters because the rest of the method reads building.Map for the
            // silver count and the status checks.
            if (building == null || building.Destroyed || building.Map == null)
            {
                Close();
                return;
            }

            LWPRecruitmentGameComponent tracker = LWPRecruitmentGameComponent.Instance;
            // A missing tracker yields an empty list, so the pane shows no rows and the selection
            // falls back to null.
            List<PawnKindDef> templates = tracker?.GetSpecialTemplatesForChannel(building.ChannelKey)
                                               .ToList()
                                          ?? new List<PawnKindDef>();
            // Runs before any drawing so that selectedKindDef is either a template in the current
            // list or null.
            EnsureSelection(templates);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            Text.Font = GameFont.Medium;
            listing.Label("LWPIP_WindowTitle".Translate());
            Text.Font = GameFont.Small;
            listing.Gap(4f);
            listing.Label("LWPIP_CurrentMapSilver"
                .Translate(LWPRecruitmentUtility.CountSilver(building.Map)));
            listing.Label("LWPIP_CurrentLivingSpecialCount"
                .Translate(tracker?.LivingSpecialCount ?? 0, templates.Count));
            // If the building is unusable, its reason replaces the instructions in red.
            string statusReason;
            if (!building.CanUseNow(out statusReason))
            {
                listing.Label(statusReason.Colorize(ColorLibrary.RedReadable));
            }
            else
            {
                listing.Label("LWPIP_WindowInstructions".Translate());
            }

            listing.GapLine();
            // The header height is read before End so the body can start right below it, whatever
            // the header labels measured.
            float usedHeight = listing.CurHeight;
            listing.End();

            // 主体区域
            Rect body = new Rect(inRect.x, inRect.y + usedHeight, inRect.width, inRect.height - usedHeight - 70f);
            Rect leftPane  = new Rect(body.x, body.y, 334f, body.height);
            // The left pane is fixed at 334 wide and the right pane takes the rest after a 12 gap;
            // with a 1000-wide body the right pane is 654 wide.
            Rect rightPane = new Rect(leftPane.xMax + 12f, body.y, body.width - leftPane.width - 12f, body.height);

            DrawTemplateList(leftPane, templates, tracker);
            DrawDetailPanel(rightPane, tracker);

            // 关闭按钮
            Rect closeRect = new Rect(inRect.x, inRect.yMax - 36f, 120f, 30f);
            if (Widgets.ButtonText(closeRect, "LWPIP_Close".Translate()))
            {
                Close();
            }

            // 调试生成按钮（仅开发模式）
            if (Prefs.DevMode && (LWPMod.SettingsRef?.lwpEnableDebugRecruitAnyPawn ?? false))
            {
                Rect debugRect = new Rect(closeRect.xMax + 10f, inRect.yMax - 36f, 220f, 30f);
                if (Widgets.ButtonText(debugRect, "LWPIP_DebugSpawnButton".Translate()))
                {
                    OpenDebugSpawnMenu();
                }
            }
        }

        // ------------------------------------------------------------------
        // 调试生成菜单
        // ------------------------------------------------------------------
        private void OpenDebugSpawnMenu()
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            // Each option's delegate captures its own loop variable, so clicking an entry spawns
            // that entry's kind.
            foreach (PawnKindDef localKind in LWPRecruitmentUtility.GetDebugSpawnKinds())
            {
                options.Add(new FloatMenuOption(localKind.label + " (" + localKind.defName + ")", delegate
                {
                    string msg;
                    // Only a failure produces feedback, a reject message; success leaves this
                    // window and its preview open.
                    if (!LWPRecruitmentUtility.TryDebugSpawnPawnKind(building, localKind, out msg))
                    {
                        Messages.Message(msg, building, MessageTypeDefOf.RejectInput, false);
                    }
                }));
            }

            // Checked after the loop so that an empty kind list shows a message and no empty menu
            // is opened.
            if (options.Count == 0)
            {
                Messages.Message("LWPIP_NoDebugSpawnKinds".Translate(), building, MessageTypeDefOf.RejectInput, false);
                return;
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        // ------------------------------------------------------------------
        // 生命周期
        // ------------------------------------------------------------------
        public override void PostClose()
        {
            base.PostClose();
            // Discarding here keeps the generated preview pawn from outliving the window.
            DisposePreviewPawn();
            previewPawn = null;
        }

        // ------------------------------------------------------------------
        // 左侧列表
        // ------------------------------------------------------------------
        private void DrawTemplateList(Rect outRect, List<PawnKindDef> templates,
                                       LWPRecruitmentGameComponent tracker)
        {
            Widgets.DrawMenuSection(outRect);
            Rect content = outRect.ContractedBy(8f);
            Widgets.Label(new Rect(content.x, content.y, content.width, 24f),
                "LWPIP_RecruitableTemplatesHeader".Translate());

            Rect viewRect  = new Rect(content.x, content.y + 28f, content.width, content.height - 28f);
            float rowHeight = 86f;
            // The inner height is at least the viewport height and otherwise 86 per row, so 10
            // templates give 860; the 16 taken off the width leaves space for the scrollbar.
            Rect innerRect  = new Rect(0f, 0f, viewRect.width - 16f, Mathf.Max(viewRect.height, templates.Count * rowHeight));

            Widgets.BeginScrollView(viewRect, ref listScrollPosition, innerRect, true);

            float y = 0f;
            for (int i = 0; i < templates.Count; i++)
            {
                PawnKindDef kindDef = templates[i];
                // Each row is drawn 4 units shorter than its slot, which leaves a visible gap
                // between rows.
                Rect rowRect = new Rect(0f, y, innerRect.width, rowHeight - 4f);
                bool selected = kindDef == selectedKindDef;

                Widgets.DrawBoxSolid(rowRect,
                    selected ? new Color(0.27f, 0.27f, 0.37f, 0.95f) : new Color(0.18f, 0.18f, 0.18f, 0.55f));
                Widgets.DrawHighlightIfMouseover(rowRect);

                // An invisible button covers the whole row, so a click anywhere on it selects the
                // template; the labels are drawn on top afterwards.
                if (Widgets.ButtonInvisible(rowRect))
                {
                    SelectKindDef(kindDef);
                }

                Rect titleRect  = new Rect(rowRect.x + 12f, rowRect.y + 8f,  rowRect.width - 24f, 24f);
                Rect costRect   = new Rect(rowRect.x + 12f, rowRect.y + 31f, rowRect.width - 24f, 20f);
                Rect statusRect = new Rect(rowRect.x + 12f, rowRect.y + 49f, rowRect.width - 24f, 26f);

                Text.Font = GameFont.Small;
                Widgets.Label(titleRect, kindDef.label ?? kindDef.defName);
                Widgets.Label(costRect,
                    "LWPIP_CostSilver".Translate(LWPRecruitmentUtility.GetSilverCost(kindDef)));
                // BuildListStatusText re-queries the tracker for each row on each frame.
                Widgets.Label(statusRect, BuildListStatusText(kindDef, tracker));

                y += rowHeight;
            }

            Widgets.EndScrollView();
        }

        // ------------------------------------------------------------------
        // 右侧详情
        // ------------------------------------------------------------------
        private void DrawDetailPanel(Rect outRect, LWPRecruitmentGameComponent tracker)
        {
            Widgets.DrawMenuSection(outRect);
            Rect content = outRect.ContractedBy(10f);

            if (selectedKindDef == null)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(content, "LWPIP_NoTemplateSelected".Translate());
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            // Called each frame, but it only generates a new pawn when the preview is missing or
            // belongs to another kind.
            RebuildPreviewPawn();

            Rect titleRect        = new Rect(content.x,             content.y, content.width - 136f, 30f);
            Rect raceButtonRect   = new Rect(content.xMax - 124f,   content.y, 124f, 32f);
            Rect subtitleRect     = new Rect(content.x,             content.y + 34f, content.width, 24f);
            Rect bodyRect         = new Rect(content.x,             subtitleRect.yMax + 10f, content.width, content.height - 78f);

            // The portrait pane takes 46 percent of the body width, up to 320; a 600-wide body
            // gives 276, and a 900-wide body is capped at 320.
            float portraitPaneWidth = Mathf.Min(320f, bodyRect.width * 0.46f);
            Rect portraitRect       = new Rect(bodyRect.x, bodyRect.y, portraitPaneWidth, bodyRect.height);
            Rect detailRect         = new Rect(portraitRect.xMax + 12f, bodyRect.y,
                                               bodyRect.width - portraitPaneWidth - 12f, bodyRect.height);
            Rect confirmRect        = new Rect(content.xMax - 150f, content.yMax - 36f, 150f, 32f);

            Text.Font = GameFont.Medium;
            Widgets.Label(titleRect, selectedKindDef.label ?? selectedKindDef.defName);
            Text.Font = GameFont.Small;
            Widgets.Label(subtitleRect, BuildStatusText(selectedKindDef, tracker, true));

            if (Widgets.ButtonText(raceButtonRect, "LWPIP_ViewRaceInfo".Translate()))
            {
                Find.WindowStack.Add(new Dialog_InfoCard(selectedKindDef.race));
            }

            DrawPreviewArea(portraitRect);
            DrawDetailText(detailRect);

            // 确认按钮
            string reason;
            // The reason strings are discarded; only the three booleans decide whether the button
            // is active.
            bool canRecruit = tracker != null && tracker.CanRecruitTemplate(selectedKindDef, out reason);
            // Compares the silver on the building's map with the template's cost, so silver
            // elsewhere does not count.
            bool hasSilver  = LWPRecruitmentUtility.CountSilver(building.Map) >= LWPRecruitmentUtility.GetSilverCost(selectedKindDef);
            bool canUse     = building.CanUseNow(out reason);
            bool buttonEnabled = canRecruit && hasSilver && canUse;

            // GUI.enabled is global Unity state, so it is saved and restored to keep the disabled
            // look from spreading to later controls.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = buttonEnabled;
            if (Widgets.ButtonText(confirmRect, "LWPIP_ConfirmRecruit".Translate()))
            {
                string msg;
                // On success Close runs PostClose, which discards the preview pawn; on failure the
                // utility's message is shown and the window stays open.
                if (LWPRecruitmentUtility.TryRecruitTemplate(building, selectedKindDef, out msg))
                {
                    Close();
                }
                else
                {
                    Messages.Message(msg, building, MessageTypeDefOf.RejectInput, false);
                }
            }
            GUI.enabled = prevEnabled;
        }

        // ------------------------------------------------------------------
        // 预览区
        // ------------------------------------------------------------------
        private void DrawPreviewArea(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            // A null preview shows only the failure label, without a portrait or rotation buttons.
            if (previewPawn == null)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(rect.ContractedBy(8f), "LWPIP_PreviewPawnFailed".Translate());
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            Rect content      = rect.ContractedBy(10f);
            Rect titleRect    = new Rect(content.x, content.y, content.width, 24f);
            // The portrait is inset 40 on each side for the west and east buttons, 42 at the top
            // for the title and north button, and 104 at the bottom for the south button and
            // footer.
            Rect portraitRect = new Rect(content.x + 40f, content.y + 42f, content.width - 80f, content.height - 104f);

            float buttonSize = 34f;
            Rect northRect = new Rect(portraitRect.center.x - buttonSize / 2f, content.y + 28f,  buttonSize, buttonSize);
            Rect southRect = new Rect(portraitRect.center.x - buttonSize / 2f, portraitRect.yMax + 4f, buttonSize, buttonSize);
            Rect westRect  = new Rect(content.x + 2f,   portraitRect.center.y - buttonSize / 2f, buttonSize, buttonSize);
            Rect eastRect  = new Rect(content.xMax - buttonSize - 2f, portraitRect.center.y - buttonSize / 2f, buttonSize, buttonSize);
            Rect footerRect = new Rect(content.x, content.yMax - 22f, content.width, 22f);

            Widgets.Label(titleRect, "LWPIP_PortraitPreviewHeader".Translate());
            Widgets.DrawBoxSolid(portraitRect, new Color(0.2f, 0.2f, 0.2f, 0.85f));

            // The portrait is requested at the current facing; RebuildPreviewPawn marks the cache
            // dirty so a regenerated pawn is not shown with a stale image.
            RenderTexture portrait = PortraitsCache.Get(
                previewPawn, portraitRect.size, previewRotation,
                default(Vector3), 1f, true, true, false, true,
                null, null, false, null);

            if (portrait != null)
            {
                Widgets.DrawTextureFitted(portraitRect.ContractedBy(4f), portrait, 1f);
            }

            DrawRotationButton(northRect, "^", Rot4.North);
            DrawRotationButton(southRect, "v", Rot4.South);
            DrawRotationButton(westRect,  "<", Rot4.West);
            DrawRotationButton(eastRect,  ">", Rot4.East);

            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(footerRect, "LWPIP_CurrentFacing".Translate(GetRotationLabel(previewRotation)));
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Draws one facing button; the active facing gets a tinted box and text color, and
        /// clicking any button sets the preview facing.
        /// </summary>
        private void DrawRotationButton(Rect rect, string label, Rot4 rotation)
        {
            bool wasEnabled = GUI.enabled;
            // The buttons are only clickable while a preview pawn exists; the earlier enabled
            // state is restored at the end.
            GUI.enabled = previewPawn != null;
            if (rotation == previewRotation)
            {
                // The color is saved and restored so the tint applies only to the active button.
                Color prev = GUI.color;
                GUI.color = new Color(0.75f, 0.88f, 1f, 1f);
                Widgets.DrawBoxSolid(rect, new Color(0.24f, 0.3f, 0.4f, 0.85f));
                if (Widgets.ButtonText(rect, label))
                    previewRotation = rotation;
                GUI.color = prev;
            }
            else if (Widgets.ButtonText(rect, label))
            {
                previewRotation = rotation;
            }
            GUI.enabled = wasEnabled;
        }

        private void DrawDetailText(Rect outRect)
        {
            Widgets.DrawMenuSection(outRect);
            if (previewPawn == null) return;

            Rect content = outRect.ContractedBy(10f);
            // All five text parts are rebuilt from the preview pawn each frame and merged into one
            // translated body.
            string overview        = BuildOverviewText(previewPawn, selectedKindDef);
            string backstoryDescription = BuildBackstoryDescription(previewPawn);
            string skills          = BuildSkillText(previewPawn, 8);
            string work            = BuildWorkText(previewPawn);
            string backstory       = BuildBackstoryText(previewPawn);
            string body            = "LWPIP_DetailBody".Translate(overview, backstoryDescription, skills, work, backstory);

            float viewWidth  = content.width - 16f;
            // The scroll height is the measured text height plus 16 padding, and never less than
            // the visible area, so the view only scrolls when the text overflows.
            float innerHeight = Text.CalcHeight(body, viewWidth) + 16f;
            Rect viewRect    = new Rect(0f, 0f, viewWidth, Mathf.Max(content.height, innerHeight));

            Widgets.BeginScrollView(content, ref detailScrollPosition, viewRect, true);
            Widgets.Label(new Rect(0f, 0f, viewRect.width, viewRect.height), body);
            Widgets.EndScrollView();
        }

        // ------------------------------------------------------------------
        // 选择 / 预览生成
        // ------------------------------------------------------------------
        private void EnsureSelection(List<PawnKindDef> templates)
        {
            // Keeps the current choice while it is still listed; otherwise it selects the first
            // template, or null when the list is empty.
            if (selectedKindDef != null && templates.Contains(selectedKindDef))
                return;
            SelectKindDef(templates.FirstOrDefault());
        }

        /// <summary>
        /// Any change of selection resets the facing and the detail scroll, then regenerates the
        /// preview.
        /// </summary>
        private void SelectKindDef(PawnKindDef kindDef)
        {
            selectedKindDef   = kindDef;
            previewRotation   = Rot4.South;
            detailScrollPosition = Vector2.zero;
            RebuildPreviewPawn();
        }

        private void RebuildPreviewPawn()
        {
            // With nothing selected, the existing preview is discarded rather than left in place.
            if (selectedKindDef == null)
            {
                DisposePreviewPawn();
                previewPawn = null;
                return;
            }
            // Keeping a preview of the same kind stops the pawn from being generated again each
            // frame, which would change its look and stats every redraw.
            if (previewPawn != null && previewPawn.kindDef == selectedKindDef)
                return;

            DisposePreviewPawn();
            // The preview is generated as a player-faction pawn, then taken off the world pawn
            // list if generation put it there.
            previewPawn = PawnGenerator.GeneratePawn(selectedKindDef, Faction.OfPlayer);
            if (Find.WorldPawns.Contains(previewPawn))
                Find.WorldPawns.RemovePawn(previewPawn);

            // The template is applied after generation, so the render graphics and the portrait
            // cache are marked dirty to show the changed pawn.
            LWPRecruitmentUtility.ApplyTemplateToPawn(previewPawn, selectedKindDef);
            previewPawn.Drawer.renderer.SetAllGraphicsDirty();
            PortraitsCache.SetDirty(previewPawn);
        }

        /// <summary>
        /// A pawn still in the world pawn list is removed and discarded through it; any other pawn
        /// is discarded directly.
        /// </summary>
        private void DisposePreviewPawn()
        {
            if (previewPawn == null) return;
            if (Find.WorldPawns.Contains(previewPawn))
                Find.WorldPawns.RemoveAndDiscardPawnViaGC(previewPawn);
            else
                previewPawn.Discard();
        }

        // ------------------------------------------------------------------
        // 信息文本构建（格式化）
        // ------------------------------------------------------------------
        private string BuildStatusText(PawnKindDef kindDef, LWPRecruitmentGameComponent tracker, bool includeCost)
        {
            // The cost prefix is added only when includeCost is true, which the detail subtitle
            // passes.
            int cost = LWPRecruitmentUtility.GetSilverCost(kindDef);
            string costText = includeCost ? "LWPIP_CostPrefix".Translate(cost).ToString() : string.Empty;

            // The order is: available, then occupied by a living pawn, then the tracker's reason,
            // then a generic unavailable text; with a null tracker, reason stays null and the
            // generic text is used.
            string reason = null;
            if (tracker != null && tracker.CanRecruitTemplate(kindDef, out reason))
                return costText + "LWPIP_StatusAvailableNow".Translate();

            Pawn occupant;
            if (tracker != null && tracker.TryGetLivingPawn(kindDef, out occupant))
                return costText + "LWPIP_StatusOccupiedBy".Translate(occupant.LabelShortCap);

            return costText + (reason.NullOrEmpty() ? "LWPIP_StatusUnavailable".Translate().ToString() : reason);
        }

        /// <summary>
        /// Uses the same checks and order as BuildStatusText but with the list's own keys and no
        /// cost, and the reason is wrapped in the list's unavailable format.
        /// </summary>
        private string BuildListStatusText(PawnKindDef kindDef, LWPRecruitmentGameComponent tracker)
        {
            string reason = null;
            if (tracker != null && tracker.CanRecruitTemplate(kindDef, out reason))
                return "LWPIP_ListStatusAvailable".Translate();

            Pawn occupant;
            if (tracker != null && tracker.TryGetLivingPawn(kindDef, out occupant))
                return "LWPIP_ListStatusOccupied".Translate(occupant.LabelShortCap);

            return "LWPIP_ListStatusUnavailable".Translate(reason.NullOrEmpty() ? "LWPIP_StatusUnavailable".Translate().ToString() : reason);
        }

        private static string BuildSkillText(Pawn pawn, int maxCount)
        {
            if (pawn.skills == null) return "LWPIP_NoSkillInfo".Translate();

            // Major passions come first, then minor, then none; ties go by higher level, then by
            // skill list order. Only the first maxCount lines are kept, which is 8 in the detail
            // panel.
            IEnumerable<string> lines = pawn.skills.skills
                .OrderByDescending(skill => skill.passion)
                .ThenByDescending(skill => skill.Level)
                .ThenBy(skill => skill.def.listOrder)
                .Take(maxCount)
                .Select(skill =>
                {
                    string passion = skill.passion == Passion.Major ? "LWPIP_PassionMajor".Translate().ToString()
                                   : skill.passion == Passion.Minor ? "LWPIP_PassionMinor".Translate().ToString()
                                   : string.Empty;
                    return string.Format("- {0}: {1}{2}", skill.def.skillLabel ?? skill.def.label, skill.Level, passion);
                });

            // An empty skill list gives the no-skill text instead of an empty string.
            if (!lines.Any()) return "LWPIP_NoSkillInfo".Translate();
            return string.Join("\n", lines);
        }

        private static string BuildOverviewText(Pawn pawn, PawnKindDef kindDef)
        {
            // This parses as (story?.title.NullOrEmpty() ?? true) ? NoTitle : title, so a missing
            // story and an empty title both give the no-title text.
            string title     = pawn.story?.title.NullOrEmpty() ?? true ? "LWPIP_NoTitle".Translate().ToString() : pawn.story.title;
            string age       = pawn.ageTracker == null ? "LWPIP_UnknownAge".Translate().ToString() : "LWPIP_AgeYears".Translate(pawn.ageTracker.AgeBiologicalYears).ToString();
            // The race comes from the template's race, then the pawn's def, then a fixed unknown
            // label.
            string race      = kindDef?.race?.label ?? pawn.def?.label ?? "LWPIP_UnknownRace".Translate().ToString();
            string templateLabel  = LWPRecruitmentUtility.GetTemplateDisplayName(kindDef) ?? pawn.LabelCap;
            string factionLabel   = pawn.Faction?.Name ?? "LWPIP_PlayerFaction".Translate().ToString();

            return "LWPIP_OverviewText".Translate(
                pawn.Name?.ToStringFull ?? pawn.LabelCap,
                templateLabel,
                title,
                age,
                race,
                factionLabel);
        }

        /// <summary>
        /// Each backstory that exists adds one entry and the entries are separated by a blank line;
        /// a pawn with no story or no backstories gets the single fallback text.
        /// </summary>
        private static string BuildBackstoryDescription(Pawn pawn)
        {
            if (pawn?.story == null)
                return "LWPIP_NoIdentityBackstoryDescription".Translate().ToString();

            var parts = new List<string>();
            AppendBackstoryDescription(parts, "LWPIP_Childhood".Translate().ToString(), pawn.story.Childhood);
            AppendBackstoryDescription(parts, "LWPIP_Adulthood".Translate().ToString(), pawn.story.Adulthood);

            return parts.Count == 0
                ? "LWPIP_NoIdentityBackstoryDescription".Translate().ToString()
                : string.Join("\n\n", parts);
        }

        private static string BuildWorkText(Pawn pawn)
        {
            var disabledWork = new List<string>();
            // Work types are checked in natural priority order, so the disabled list follows that
            // order.
            foreach (WorkTypeDef workType in DefDatabase<WorkTypeDef>.AllDefsListForReading.OrderBy(w => w.naturalPriority))
            {
                if (pawn.WorkTypeIsDisabled(workType))
                    disabledWork.Add(workType.labelShort ?? workType.label);
            }

            // Combat is shown as disabled exactly when the Violent work tag is disabled for the
            // pawn.
            string combatState = pawn.WorkTagIsDisabled(WorkTags.Violent)
                ? "LWPIP_CombatDisabled".Translate().ToString()
                : "LWPIP_CombatEnabled".Translate().ToString();
            string disabledText = disabledWork.Count == 0
                ? "LWPIP_NoObviousRestriction".Translate().ToString()
                : disabledWork.ToCommaList();

            return "LWPIP_WorkText".Translate(combatState, disabledText);
        }

        private static string BuildBackstoryText(Pawn pawn)
        {
            if (pawn.story == null) return "LWPIP_NoBackstoryInfo".Translate();

            // Each slot uses the title, then the short title, then a per-slot fallback when that
            // backstory is missing.
            string childhood  = pawn.story.Childhood?.title ?? pawn.story.Childhood?.titleShort ?? "LWPIP_NoChildhoodBackstory".Translate().ToString();
            string adulthood  = pawn.story.Adulthood?.title ?? pawn.story.Adulthood?.titleShort ?? "LWPIP_NoAdulthoodBackstory".Translate().ToString();
            return "LWPIP_BackstoryText".Translate(childhood, adulthood);
        }

        private static void AppendBackstoryDescription(List<string> parts, string label, BackstoryDef backstory)
        {
            if (backstory == null) return;
            // An entry without any title uses a fallback built from the slot label, for example
            // the childhood label.
            string title       = backstory.title ?? backstory.titleShort ?? "LWPIP_NoSpecificBackstory".Translate(label).ToString();
            string description = backstory.description.NullOrEmpty() ? "LWPIP_NoDescription".Translate().ToString() : backstory.description;
            parts.Add("LWPIP_BackstoryDescriptionEntry".Translate(label, title, description));
        }

        /// <summary>
        /// Any facing that is not north, south or west is shown as east.
        /// </summary>
        private static string GetRotationLabel(Rot4 rotation)
        {
            if (rotation == Rot4.North) return "LWPIP_RotationNorth".Translate();
            if (rotation == Rot4.South) return "LWPIP_RotationSouth".Translate();
            if (rotation == Rot4.West)  return "LWPIP_RotationWest".Translate();
            return "LWPIP_RotationEast".Translate();
        }
    }
}
