// Starts the mod once as the example does, with the test Defs, and gives each test a new game.
using System;
using System.IO;
using System.Linq;
using LimworldPawnMod.Example;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LimworldPawnMod.Tests
{
    public abstract class TestGame
    {
        /// <summary>
        /// The mod is started once per test process, and every test class shares that start.
        /// Parallel runs are turned off because tests share static state such as the def database
        /// and Messages.Sent.
        /// </summary>
        private static readonly Lazy<string> StartOutput = new Lazy<string>(() =>
        {
            string modFolder = AppContext.BaseDirectory;
            // The search climbs from the test binary folder until it finds the mod's
            // About/About.xml. TrimEnd makes GetDirectoryName return the parent instead of the
            // same folder.
            while (!File.Exists(Path.Combine(modFolder, "About", "About.xml")))
            {
                modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
            }

            // Each run gets a new GUID folder for config, so settings from earlier runs are not
            // read.
            string configFolder = Path.Combine(Path.GetTempPath(), "LimworldPawnModTests", Guid.NewGuid().ToString("N"));
            return Host.Start(modFolder, Path.Combine(AppContext.BaseDirectory, "Defs"), configFolder);
        });

        protected TestGame()
        {
            // Reading Value forces the one-time start before the per-test reset below.
            _ = StartOutput.Value;
            // Dev mode and the message log are reset before the new game, so debug tests and
            // message assertions start clean.
            Prefs.DevMode = false;
            Messages.Sent.Clear();
            Host.NewGame();
        }

        protected static string Started => StartOutput.Value;

        protected static Building_LWPRecruitmentTerminal Terminal => Host.Terminals[0];

        /// <summary>
        /// Single throws unless exactly one terminal has the "Guild" channel.
        /// </summary>
        protected static Building_LWPRecruitmentTerminal GuildTerminal => Host.Terminals.Single(t => t.ChannelKey == "Guild");

        protected static PawnKindDef Kind(string defName) => DefDatabase<PawnKindDef>.GetNamed(defName);

        /// <summary>
        /// Only pawns on the current map are counted.
        /// </summary>
        protected static Pawn[] PawnsOf(string kindDefName) => Host.Map.mapPawns.AllPawns.Where(p => p.kindDef.defName == kindDefName).ToArray();

        /// <summary>Opens the terminal's window and recruits the selected (first) template.</summary>
        protected static string RecruitAt(Building_LWPRecruitmentTerminal terminal) =>
            Host.Run("gizmo " + terminal.ThingID + ": Recruitment terminal") + Host.Run("click Recruit");

        protected static string RecruitScout() => RecruitAt(Terminal);

        /// <summary>
        /// This skips the window and calls the recruit rules directly, returning the refusal reason
        /// through the out parameter.
        /// </summary>
        protected static bool TryRecruit(Building building, string kindDefName, out string reason) =>
            LWPRecruitmentUtility.TryRecruitTemplate(building, Kind(kindDefName), out reason);
    }
}
