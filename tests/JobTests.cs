// One short test for each job the example sets out, run through the host's typed commands.
using System.IO;
using System.Linq;
using LimworldPawnMod.Example;
using RimWorld;
using Verse;
using Xunit;

namespace LimworldPawnMod.Tests
{
    /// <summary>
    /// Each fact runs on its own instance, and the TestGame constructor starts a new game for it,
    /// so silver spent, pawns killed or spawned and windows opened in one fact do not reach the
    /// next.
    /// </summary>
    public sealed class JobTests : TestGame
    {
        [Fact]
        public void LoadingAppliesThePatches()
        {
            // Started is the output of the single start shared by every test, so these patch lines
            // come from that one load and not from anything this fact does.
            Assert.Contains("Patched Pawn.Kill", Started);
            Assert.Contains("Patched PawnRenderer.RenderCache", Started);
            Assert.Contains("Patched PawnRenderer.RenderPawnAt", Started);
        }

        [Fact]
        public void SettingsCheckboxTogglesAndIsReadBackAfterRestart()
        {
            // The value is read first so the fact holds whichever way the setting starts, since it
            // only expects the click to flip it.
            bool before = LWPMod.SettingsRef.lwpEnableDebugRecruitAnyPawn;
            Host.Run("settings");
            Host.Run("click Enable the debug spawn button");
            // "X" closes the settings window before the mod is built again.
            Host.Run("click X");

            // Building a new LWPMod from the same content stands in for a restart, and the
            // assertion reads SettingsRef only after that construction.
            new LWPMod(Host.Content);
            Assert.Equal(!before, LWPMod.SettingsRef.lwpEnableDebugRecruitAnyPawn);
        }

        [Fact]
        public void CommandOpensTheWindowAndNeedsPower()
        {
            // The text the gizmo command returns lists the open windows, so opening the terminal
            // window shows up as its type name.
            Assert.Contains("Windows: Window_LWPRecruitmentTerminal", Host.Run("gizmo Recruitment terminal"));
            Host.Run("power off");
            // With power off, the same gizmo is reported as disabled together with its reason
            // text.
            Assert.Contains("disabled: The terminal needs power.", Host.Run("gizmos"));
        }

        [Fact]
        public void WindowListsTheTemplateAndPreviewsTheSelection()
        {
            // The two outputs are joined so the assertions can match text from either the opening
            // frame or the frame after the scout is selected.
            string frame = Host.Run("gizmo Recruitment terminal") + Host.Run("click wasteland scout");
            // The newline and two-space indent require the Available label to come straight after
            // the cost label at the same depth.
            Assert.Contains("label: Cost: 500 silver\n  label: Available", frame);
            Assert.Contains("texture: Portrait of", frame);
            Assert.Contains("Name: Mira 'Scout' Vale", frame);
            // One click on ">" turns the preview and is expected to report east facing.
            Assert.Contains("Facing: east", Host.Run("click >"));
        }

        [Fact]
        public void WindowOpensTheRaceCardAndCloses()
        {
            Host.Run("gizmo Recruitment terminal");
            // Race info opens the info card on top of the terminal window, so both names appear in
            // order.
            Assert.Contains("Windows: Window_LWPRecruitmentTerminal, Dialog_InfoCard", Host.Run("click Race info"));
            // The newline right after Dialog_InfoCard means it is the only window left, so Close
            // shut the terminal window while the card stayed open.
            Assert.Contains("Windows: Dialog_InfoCard\n", Host.Run("click Close"));

            Host.Run("gizmo Recruitment terminal");
            // The terminal is destroyed while its window is open, and the next draw must no longer
            // list that window.
            Host.Run("destroy terminal");
            Assert.DoesNotContain("Window_LWPRecruitmentTerminal", Host.Run("draw"));
        }

        [Fact]
        public void RecruitTakesSilverAndSpawnsTheTemplatePawn()
        {
            RecruitScout();

            Pawn scout = Assert.Single(PawnsOf("LWP_Template_Scout"));
            // The scout costs 500 (see RuleTests), so 500 left after paying means a new game
            // starts with 1000 silver.
            Assert.Equal(500, LWPRecruitmentUtility.CountSilver(Host.Map));
            Assert.Equal("Mira 'Scout' Vale", scout.Name.ToStringFull);
            Assert.Equal("StreetUrchin/Mercenary", scout.story.Childhood.defName + "/" + scout.story.Adulthood.defName);
            Assert.Equal(12, scout.skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Shooting")).Level);
            Assert.Equal(Passion.Major, scout.skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Shooting")).passion);
            Assert.Equal(26, scout.ageTracker.AgeBiologicalYears);
            // The new pawn must stand within 3 cells of the terminal's interaction cell along both
            // x and z.
            Assert.InRange(scout.Position.x - Terminal.InteractionCell.x, -3, 3);
            Assert.InRange(scout.Position.z - Terminal.InteractionCell.z, -3, 3);
            Assert.Contains("PositiveEvent: Scout has joined the colony.", Messages.Sent);
        }

        [Fact]
        public void RecruitIsRefusedWithoutSilverAndWhileThePawnLives()
        {
            // 320 is below the 500 cost, so the reason reports both the needed and the available
            // amounts.
            Host.SetSilver(320);
            Assert.False(TryRecruit(Terminal, "LWP_Template_Scout", out string reason));
            Assert.Equal("Needs 500 silver; the map has 320.", reason);

            // 1000 covers the cost. After this recruit, 500 is still left, so the second try is
            // refused only because the scout is alive.
            Host.SetSilver(1000);
            RecruitScout();
            Assert.False(TryRecruit(Terminal, "LWP_Template_Scout", out reason));
            Assert.Equal("wasteland scout is already alive.", reason);
        }

        [Fact]
        public void RecruitingADeadTemplatePawnResurrectsIt()
        {
            RecruitScout();
            Pawn scout = PawnsOf("LWP_Template_Scout")[0];
            // Pawns are killed through the host command by their ThingID.
            Host.Run("kill " + scout.ThingID);

            RecruitScout();
            // Assert.Same checks that the recruit brought back the very Pawn object that died, not
            // a new one.
            Assert.Same(scout, Assert.Single(PawnsOf("LWP_Template_Scout")));
            Assert.False(scout.Dead);

            // A living duplicate beside the dead original is removed, and does not block the recruit.
            Host.Run("kill " + scout.ThingID);
            // A living copy of the same kind is spawned while the original lies dead.
            Host.Run("spawn LWP_Template_Scout");
            // 500 is exactly the cost, so the recruit succeeds at the exact price.
            Host.SetSilver(500);
            Assert.True(TryRecruit(Terminal, "LWP_Template_Scout", out _));
            Assert.Same(scout, Assert.Single(PawnsOf("LWP_Template_Scout")));
        }

        [Fact]
        public void KilledTemplatePawnLeavesItsGearAndNoCorpse()
        {
            RecruitScout();
            Pawn scout = PawnsOf("LWP_Template_Scout")[0];
            IntVec3 cell = scout.Position;
            Host.Run("kill " + scout.ThingID);

            // No corpse of any kind may exist anywhere on the map after the kill.
            Assert.Empty(Host.Map.listerThings.AllThings.OfType<Corpse>());
            string things = Host.Run("things");
            Assert.Contains("Gun_Revolver", things);
            Assert.Contains("Apparel_Parka", things);
            // Every line for a gun or apparel item must name the cell where the scout died, and
            // the spaces on both sides keep one position from matching inside another.
            Assert.All(things.Split('\n').Where(l => l.StartsWith("Gun_") || l.StartsWith("Apparel_")), l => Assert.Contains(" at " + cell + " ", l));
        }

        [Fact]
        public void DuplicateTemplatePawnIsRemovedAfter180Ticks()
        {
            RecruitScout();
            Pawn scout = PawnsOf("LWP_Template_Scout")[0];
            Host.Run("spawn LWP_Template_Scout");
            // Both pawns exist right after the spawn, so the duplicate is not removed at once.
            Assert.Equal(2, PawnsOf("LWP_Template_Scout").Length);

            Host.Run("tick 180");
            // After 180 ticks the recruited original is the one that remains.
            Assert.Same(scout, Assert.Single(PawnsOf("LWP_Template_Scout")));
        }

        [Fact]
        public void SaveAndLoadKeepsTheLivingTemplatePawn()
        {
            RecruitScout();
            // Both saves in this fact write to and load from this same path under the temp folder.
            string file = Path.Combine(Path.GetTempPath(), "LimworldPawnModTests", "save.xml");
            Host.Run("save " + file);
            Host.Run("load " + file);

            // Instance must point to the loaded game's component, and it must still remember the
            // scout.
            Assert.True(LWPRecruitmentGameComponent.Instance.TryGetLivingPawn(Kind("LWP_Template_Scout"), out Pawn scout));
            // The remembered pawn is the same object as the one on the loaded map, not a separate
            // copy.
            Assert.Same(scout, PawnsOf("LWP_Template_Scout")[0]);
            Assert.Contains("occupied by Scout", Host.Run("gizmo Recruitment terminal"));

            // The dead original stays the remembered pawn across a load, ahead of a living duplicate.
            Host.Run("click Close");
            Host.Run("kill " + scout.ThingID);
            Host.Run("spawn LWP_Template_Scout");
            Host.Run("save " + file);
            Host.Run("load " + file);
            Assert.True(TryRecruit(Terminal, "LWP_Template_Scout", out _));
            // Once the second load has run, scout still refers to the object from before that
            // load, so the kept pawn is matched by ThingID instead of by reference.
            Assert.Equal(scout.ThingID, Assert.Single(PawnsOf("LWP_Template_Scout")).ThingID);
        }

        [Fact]
        public void TemplatePawnsAreDrawnByTheIntegratedRenderer()
        {
            RecruitScout();
            Pawn scout = PawnsOf("LWP_Template_Scout")[0];
            string render = Host.Run("render");

            // The template pawn is drawn through the integrated renderer with its south-facing
            // material, while the ordinary colonist goes through the original RenderPawnAt.
            Assert.Contains(scout.ThingID + ":\n  DrawMeshNowOrLater: LimworldPawnMod/Pawns/Scout_south", render);
            Assert.Contains(PawnsOf("Colonist")[0].ThingID + ":\n  original RenderPawnAt", render);
            // A portrait draws the same material at the origin immediately ("now") instead of
            // queuing it.
            Assert.Contains("DrawMeshNowOrLater: LimworldPawnMod/Pawns/Scout_south at (0, 0, 0) now", Host.Run("portrait " + scout.ThingID));
        }

        [Fact]
        public void DebugSpawnListsHumanlikeKindsAndSpawnsThePickedOne()
        {
            // The debug path is exercised with the setting set to true directly and dev mode on.
            LWPMod.SettingsRef.lwpEnableDebugRecruitAnyPawn = true;
            Host.Run("devmode on");
            Host.Run("gizmo Recruitment terminal");
            string menu = Host.Run("click Debug");
            Assert.Contains("button: colonist (Colonist)", menu);
            // Template kinds are left out of the debug menu.
            Assert.DoesNotContain("wasteland scout (", menu);

            Host.Run("click colonist (Colonist)");
            // Three colonists after one spawn means a new game starts with two.
            Assert.Equal(3, PawnsOf("Colonist").Length);
            Assert.StartsWith("NeutralEvent: ", Messages.Sent.Last());

            var kinds = DefDatabase<PawnKindDef>.AllDefsListForReading;
            PawnKindDef colonist = Kind("Colonist");
            // The def list is shared by every test in the process, so Colonist is put back in
            // finally even if the assertion fails. Without it, the menu is expected to have
            // nothing to offer.
            kinds.Remove(colonist);
            try
            {
                Host.Run("click Debug");
                Assert.Equal("RejectInput: There are no humanlike pawn kinds to spawn.", Messages.Sent.Last());
            }
            finally
            {
                kinds.Add(colonist);
            }
        }

        [Fact]
        public void ChannelTerminalListsOnlyItsChannelsTemplates()
        {
            string frame = Host.Run("gizmo " + GuildTerminal.ThingID + ": Recruitment terminal");
            Assert.Contains("label: guild smith", frame);
            Assert.DoesNotContain("wasteland scout", frame);
            Assert.DoesNotContain("hermit", frame);
        }
    }
}
