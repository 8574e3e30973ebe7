// The rules that the jobs rest on: the order of the recruit checks, silver, channels, reconcile,
// the template's age, skills and name, and the integrated renderer's branches.
using System.Linq;
using LimworldPawnMod.Example;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace LimworldPawnMod.Tests
{
    public sealed class RuleTests : TestGame
    {
        [Fact]
        public void RecruitChecksRunInOrder()
        {
            Building_LWPRecruitmentTerminal terminal = Terminal;
            // The loose building shares the terminal's def but is never spawned, so it is not on
            // any map.
            var loose = (Building)ThingMaker.MakeThing(terminal.def);
            Game game = Current.Game;
            // Clearing the current game makes the tracker unavailable. It is restored in finally
            // so the rest of this fact runs against its own game.
            Current.Game = null;
            try
            {
                // The kind is null in both calls, so these two refusals come before the kind is
                // checked, and the map check comes before the tracker check.
                Assert.False(LWPRecruitmentUtility.TryRecruitTemplate(loose, null, out string reason));
                Assert.Equal("LWPIP_RadioNotOnMap".Translate().ToString(), reason);
                Assert.False(LWPRecruitmentUtility.TryRecruitTemplate(terminal, null, out reason));
                Assert.Equal("LWPIP_TrackerNotInitialized".Translate().ToString(), reason);
            }
            finally
            {
                Current.Game = game;
            }

            // A humanlike kind that is not a template is refused with its own reason.
            Assert.False(LWPRecruitmentUtility.TryRecruitTemplate(terminal, Kind("Colonist"), out string notTemplate));
            Assert.Equal("LWPIP_TemplateNotSpecialIntegratedPawn".Translate().ToString(), notTemplate);
            RecruitScout();
            // With no silver left, the reason is still "already alive", so the alive check runs
            // before the silver check.
            Host.SetSilver(0);
            Assert.False(TryRecruit(terminal, "LWP_Template_Scout", out string alive));
            Assert.Equal("wasteland scout is already alive.", alive);
        }

        [Fact]
        public void SilverCostUsesTheTemplateOrTheRaceValueWithFloors()
        {
            // The scout takes 500 from its template, the smith 1, and Colonist 1750 from its race.
            // A race worth 40 comes out at 100.
            Assert.Equal(500, LWPRecruitmentUtility.GetSilverCost(Kind("LWP_Template_Scout")));
            Assert.Equal(1, LWPRecruitmentUtility.GetSilverCost(Kind("LWP_Test_Smith")));
            Assert.Equal(1750, LWPRecruitmentUtility.GetSilverCost(Kind("Colonist")));
            Assert.Equal(100, LWPRecruitmentUtility.GetSilverCost(new PawnKindDef { race = new ThingDef { BaseMarketValue = 40f } }));
        }

        [Fact]
        public void RecruitDestroysWholeStacksAndSplitsTheLast()
        {
            // The silver is replaced by two stacks of 300 and 400, 700 in all.
            Host.SetSilver(0);
            Thing first = ThingMaker.MakeThing(ThingDefOf.Silver);
            first.stackCount = 300;
            Thing second = ThingMaker.MakeThing(ThingDefOf.Silver);
            second.stackCount = 400;
            GenSpawn.Spawn(first, new IntVec3(1, 0, 1), Host.Map);
            GenSpawn.Spawn(second, new IntVec3(1, 0, 2), Host.Map);

            RecruitScout();
            Assert.True(first.Destroyed);
            Assert.Same(second, Assert.Single(Host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver)));
            // For a cost of 500, the 300 stack is used up whole and the remaining 200 is split
            // from the 400 stack, which leaves 200.
            Assert.Equal(200, second.stackCount);
        }

        [Fact]
        public void ChannelsMatchOrdinallyAndEmptyMatchesOnlyNoChannel()
        {
            LWPRecruitmentGameComponent tracker = LWPRecruitmentGameComponent.Instance;
            // "Guild" and "guild" each match a different template, so channel keys are compared
            // with case.
            Assert.Equal(new[] { "LWP_Test_Smith" }, tracker.GetSpecialTemplatesForChannel("Guild").Select(k => k.defName));
            Assert.Equal(new[] { "LWP_Test_Hermit" }, tracker.GetSpecialTemplatesForChannel("guild").Select(k => k.defName));
            // The empty key matches only the scout, which belongs to no channel.
            Assert.Equal(new[] { "LWP_Template_Scout" }, tracker.GetSpecialTemplatesForChannel(string.Empty).Select(k => k.defName));
        }

        [Fact]
        public void ReconcileKeepsTheLongestColonyTimeThenTheLowestThingID()
        {
            // Ticking to 100 first makes join ticks 50 and 10 lie in the past.
            Host.Run("tick 100");
            Host.Run("spawn LWP_Template_Scout");
            Host.Run("spawn LWP_Template_Scout");
            Pawn[] scouts = PawnsOf("LWP_Template_Scout");
            scouts[0].playerSettings.joinTick = 50;
            // The pawn that joined at tick 10 has been in the colony longer, so reconcile keeps
            // it.
            scouts[1].playerSettings.joinTick = 10;
            LWPRecruitmentGameComponent.Instance.CleanupTrackedState();
            Assert.Same(scouts[1], Assert.Single(PawnsOf("LWP_Template_Scout")));

            Host.NewGame();
            Host.Run("spawn LWP_Template_Scout");
            Host.Run("spawn LWP_Template_Scout");
            scouts = PawnsOf("LWP_Template_Scout");
            LWPRecruitmentGameComponent.Instance.CleanupTrackedState();
            // In a new game both copies are spawned without changing joinTick, and the one with
            // the lowest ThingID, in the order LINQ sorts the strings, is kept.
            Assert.Same(scouts.OrderBy(p => p.ThingID).First(), Assert.Single(PawnsOf("LWP_Template_Scout")));
        }

        [Fact]
        public void TemplateCollapsesTheAgeClampsSkillsAndFallsBackToTheRawName()
        {
            // The guild terminal lists only the smith, so the selected first entry is the smith.
            RecruitAt(GuildTerminal);

            Pawn smith = Assert.Single(PawnsOf("LWP_Test_Smith"));
            Assert.Equal(30, smith.ageTracker.AgeBiologicalYears);
            // Crafting comes out at 20 and Cooking at 0, the ends of the skill range.
            Assert.Equal(20, smith.skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Crafting")).Level);
            Assert.Equal(0, smith.skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Cooking")).Level);
            // The full name is the raw name text.
            Assert.Equal("Bram the Smith", smith.Name.ToStringFull);
        }

        [Fact]
        public void NegativeMinimumAgeLeavesTheAgeAlone()
        {
            Pawn hermit = PawnGenerator.GeneratePawn(Kind("LWP_Test_Hermit"), Faction.OfPlayer);
            // 33 years at 3,600,000 ticks per year. Applying the template must keep this age.
            hermit.ageTracker.AgeBiologicalTicks = 33 * 3600000L;
            LWPRecruitmentUtility.ApplyTemplateToPawn(hermit, hermit.kindDef);
            Assert.Equal(33, hermit.ageTracker.AgeBiologicalYears);
        }

        [Fact]
        public void IntegratedRendererUsesTheWestMaterialSkipsInvisiblePawnsAndFallsBack()
        {
            RecruitScout();
            Pawn scout = PawnsOf("LWP_Template_Scout")[0];
            scout.Rotation = Rot4.West;
            Assert.Contains("DrawMeshNowOrLater: LimworldPawnMod/Pawns/Scout_west", Host.Run("render"));

            int drawn = GenDraw.Drawn.Count;
            PawnDrawParms parms = PawnDrawParms.DefaultFor(scout);
            parms.flags = PawnRenderFlags.Invisible;
            // With the invisible flag, the call still returns true but adds nothing to
            // GenDraw.Drawn.
            Assert.True(LWPRenderUtility.TryDrawIntegratedPawn(scout, parms));
            Assert.Equal(drawn, GenDraw.Drawn.Count);

            RecruitAt(GuildTerminal);
            Pawn smith = PawnsOf("LWP_Test_Smith")[0];
            // The smith is a template kind, yet it is drawn by the original RenderPawnAt.
            Assert.Contains(smith.ThingID + ":\n  original RenderPawnAt", Host.Run("render"));
        }
    }
}
