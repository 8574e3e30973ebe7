/*
 * Does the game's part for the mod on the game stand-in, and no more: loads the mod folder as the
 * game does, starts a game with one map, and runs typed commands against it. The tests start the
 * mod through this class too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace LimworldPawnMod.Example
{
    /// <summary>
    /// Holds static state shared by every call. Start, or NewGame after defs are loaded, must run
    /// before Run, Map or Terminals, because they all read the current game's first map.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Start sets this, and it is passed to each Mod constructor. It is null until Start runs.
        /// </summary>
        public static ModContentPack Content { get; private set; }
        /// <summary>
        /// Start fills this with one instance of each concrete Mod subclass. The settings command
        /// opens one page per entry.
        /// </summary>
        public static readonly List<Mod> Mods = new List<Mod>();

        public static Map Map => Find.CurrentMap;

        /// <summary>One building for each terminal def, in def order; the first is "the terminal".</summary>
        public static List<Building_LWPRecruitmentTerminal> Terminals =>
            Map.listerThings.AllThings.OfType<Building_LWPRecruitmentTerminal>().ToList();

        /// <summary>
        /// Loads the mod as the game does: About, the core defs, the mod's and the extra Defs,
        /// the English keyed strings, each Mod subclass and the startup static constructors, which
        /// apply the Harmony patches. Then starts a new game. Returns what it printed.
        /// </summary>
        public static string Start(string modFolder, string extraDefsFolder = null, string configFolder = null)
        {
            var output = new StringBuilder();
            // This is set before the Mod instances below are made, so anything they read or write
            // under the config folder uses this path. The default is LimworldPawnModExample/Config
            // under the system temp folder.
            GenFilePaths.ConfigFolderPath = configFolder ?? Path.Combine(Path.GetTempPath(), "LimworldPawnModExample", "Config");
            XElement about = XDocument.Load(Path.Combine(modFolder, "About", "About.xml")).Root;
            // A missing packageId or name element casts to null rather than throwing.
            Content = new ModContentPack { RootDir = modFolder, PackageId = (string)about.Element("packageId"), Name = (string)about.Element("name") };
            LoadedModManager.RunningMods.Add(Content);
            output.AppendLine("Loaded " + Content.Name + " (" + Content.PackageId + ") from " + Path.GetFullPath(modFolder));

            // The example references the mod's assembly; the game would load it from Assemblies/.
            Assembly modAssembly = typeof(LWPMod).Assembly;
            // The folders load in this order: core, mod, extra. DefDatabase.Add replaces a def
            // with the same defName, so a later folder overrides an earlier one. A folder that
            // does not exist is skipped without a message.
            DirectXmlLoader.LoadDefsFromFolder(Path.Combine(AppContext.BaseDirectory, "CoreDefs"));
            DirectXmlLoader.LoadDefsFromFolder(Path.Combine(modFolder, "Defs"));
            if (extraDefsFolder != null)
            {
                DirectXmlLoader.LoadDefsFromFolder(extraDefsFolder);
            }

            // This has to follow all three folders, so that references between them resolve and
            // DefOf fields such as ThingDefOf.Silver are filled before NewGame uses them.
            DirectXmlLoader.ResolveAll();
            LanguageDatabase.LoadKeyedFolder(Path.Combine(modFolder, "Languages", "English", "Keyed"));
            // Each type is built with Content as its one constructor argument. A Mod subclass
            // without a ModContentPack constructor makes Activator throw.
            foreach (Type type in modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
            {
                Mods.Add((Mod)Activator.CreateInstance(type, Content));
            }

            // This scans every loaded assembly, not only the mod's. RunClassConstructor runs a
            // type initializer at most once, so a type already initialised is not run again.
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }

            // This lists every method Harmony has patched in this process, whoever patched it.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                output.AppendLine("Patched " + method.DeclaringType.Name + "." + method.Name);
            }

            // NewGame looks up terminal defs, the Colonist kind and ThingDefOf.Silver, so it only
            // works after the defs are resolved above.
            NewGame();
            // The "(powered)" text is fixed. NewGame has just switched every terminal on.
            output.AppendLine("New game: two colonists, " + LWPRecruitmentUtility.CountSilver(Map) + " silver and "
                + string.Join(", ", Terminals.Select(t => t.ThingID + " (powered)")));
            return output.ToString();
        }

        /// <summary>A new game whose map holds two colonists, 1000 silver and one powered building for each terminal def.</summary>
        public static void NewGame()
        {
            // With the stub's Game constructor, the new game becomes Current.Game and replaces any
            // earlier one, including its maps, ticks and windows.
            new Game();
            Find.Maps.Add(new Map());
            // A def counts as a terminal when its thingClass is Building_LWPRecruitmentTerminal or
            // a subclass. Order follows DefDatabase, which is load order, except that a replaced
            // def moves to the end.
            List<ThingDef> terminalDefs = DefDatabase<ThingDef>.AllDefsListForReading
                .Where(d => typeof(Building_LWPRecruitmentTerminal).IsAssignableFrom(d.thingClass)).ToList();
            for (int i = 0; i < terminalDefs.Count; i++)
            {
                // Terminals sit 6 cells apart on z = 10: the first at (10, 0, 10), the second at
                // (16, 0, 10). Each terminal def needs a CompPowerTrader, because the next line
                // uses it directly.
                var terminal = (Building)GenSpawn.Spawn(ThingMaker.MakeThing(terminalDefs[i]), new IntVec3(10 + 6 * i, 0, 10), Map);
                terminal.GetComp<CompPowerTrader>().PowerOn = true;
            }

            for (int i = 0; i < 2; i++)
            {
                // This places two colonists of the Colonist kind at (4, 0, 4) and (5, 0, 4).
                GenSpawn.Spawn(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer), new IntVec3(4 + i, 0, 4), Map);
            }

            SetSilver(1000);
        }

        /// <summary>Replaces the map's silver with stacks of at most the stack limit.</summary>
        public static void SetSilver(int amount)
        {
            // ThingsOfDef returns a new list, so the ForEach walks a copy even if Destroy takes
            // things out of the lister.
            Map.listerThings.ThingsOfDef(ThingDefOf.Silver).ForEach(t => t.Destroy());
            // Stacks are laid along x = 1 from z = 1 upward. With a stack limit of 500, an amount
            // of 1200 gives 500, 500 and 200 at z = 1, 2 and 3. Zero or a negative amount leaves
            // no silver.
            for (int z = 0; amount > 0; z++)
            {
                Thing stack = ThingMaker.MakeThing(ThingDefOf.Silver);
                stack.stackCount = Math.Min(amount, ThingDefOf.Silver.stackLimit);
                amount -= stack.stackCount;
                GenSpawn.Spawn(stack, new IntVec3(1, 0, 1 + z), Map);
            }
        }

        /// <summary>Runs one typed command and returns what it printed.</summary>
        public static string Run(string line)
        {
            // The line splits into at most two parts, so "gizmo Recruit colonist" gives the
            // command "gizmo" and the argument "Recruit colonist". A blank line has no first word
            // and reaches the default case.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
            switch (words.FirstOrDefault())
            {
                case "silver":
                    // An argument that is not an integer makes int.Parse throw out of Run.
                    SetSilver(int.Parse(arg));
                    return "Silver on the map: " + LWPRecruitmentUtility.CountSilver(Map) + "\n";
                case "power":
                    // Any argument other than "on" switches power off, but the reply echoes the
                    // argument as typed.
                    Terminals.ForEach(t => t.GetComp<CompPowerTrader>().PowerOn = arg == "on");
                    return "Terminal power " + arg + "\n";
                case "devmode":
                    Prefs.DevMode = arg == "on";
                    return "Dev mode " + arg + "\n";
                case "gizmos":
                    // Each line reads "ThingID: label", which is the form the gizmo command
                    // accepts, followed by the icon name and the reason when the gizmo is
                    // disabled.
                    return string.Concat(Terminals.SelectMany(t => t.GetGizmos().OfType<Command>().Select(c => t.ThingID + ": "
                        + c.defaultLabel + " [icon " + c.icon?.name + "]" + (c.disabled ? " disabled: " + c.disabledReason : string.Empty) + "\n")));
                case "gizmo":
                    return ActivateGizmo(arg);
                case "draw":
                    // One GUI pass records the widgets, and Frame then reports what that pass
                    // drew.
                    Find.WindowStack.WindowStackOnGUI();
                    return Frame();
                case "click":
                    return Click(arg);
                case "settings":
                    Mods.ForEach(mod => Find.WindowStack.Add(new Dialog_ModSettings(mod)));
                    Find.WindowStack.WindowStackOnGUI();
                    return Frame();
                case "tick":
                    // A non-numeric argument throws here, and so does a count of zero or less.
                    for (int i = 0; i < int.Parse(arg); i++)
                    {
                        Find.TickManager.DoSingleTick();
                    }

                    return "Tick " + Find.TickManager.TicksGame + "\n";
                case "pawns":
                    return Pawns();
                case "things":
                    // Pawns and corpses are left out, because the pawns command reports them.
                    return string.Concat(Map.listerThings.AllThings.Where(t => !(t is Pawn) && !(t is Corpse))
                        .Select(t => t.ThingID + " at " + t.Position + " x" + t.stackCount + "\n"));
                case "messages":
                    // Host never clears Messages.Sent, so this lists every message since the
                    // process started, not just those from the last command.
                    return string.Concat(Messages.Sent.Select(m => m + "\n"));
                case "spawn":
                    return Spawn(arg);
                case "kill":
                    Pawn victim = FindPawn(arg);
                    victim?.Kill(null);
                    return victim == null ? "No pawn " + arg + "\n" : "Killed " + victim.ThingID + "\n";
                // Only "destroy terminal" matches. Any other argument falls to the default case,
                // and only the first terminal is destroyed.
                case "destroy" when arg == "terminal":
                    Terminals.FirstOrDefault()?.Destroy();
                    return "Terminal destroyed\n";
                case "render":
                    // Each pawn on the map is followed by the draw calls its renderer made, as
                    // captured by Draws.
                    return string.Concat(Map.mapPawns.AllPawns.Select(p => p.ThingID + ":\n" + Draws(() => p.Drawer.renderer.RenderPawnAt(p.DrawPos))));
                case "portrait":
                    Pawn sitter = FindPawn(arg);
                    if (sitter == null)
                    {
                        return "No pawn " + arg + "\n";
                    }

                    RenderTexture portrait = null;
                    // If no draw calls were recorded, the texture came from the cache instead of
                    // being rendered.
                    string draws = Draws(() => portrait = PortraitsCache.Get(sitter, new Vector2(128f, 128f), Rot4.South));
                    return portrait.name + "\n" + (draws.Length == 0 ? "  (from the cache)\n" : draws);
                case "save":
                    // The argument is the file path, used as given.
                    Current.Game.Save(arg);
                    return "Saved to " + arg + "\n";
                case "load":
                    // The returned Game is not kept. The stub Game constructor has already made it
                    // current, so Map and Pawns read the loaded game.
                    Game.Load(arg);
                    return "Loaded " + arg + "\n" + Pawns();
                default:
                    return "Unknown command: " + line + "\n";
            }
        }

        private static string ActivateGizmo(string label)
        {
            // This matches either the bare label or "ThingID: label" as printed by the gizmos
            // command. The first match is taken, scanning terminals in order.
            Command command = Terminals.SelectMany(t => t.GetGizmos().OfType<Command>().Where(c => c.defaultLabel == label || t.ThingID + ": " + c.defaultLabel == label)).FirstOrDefault();
            if (command == null || command.disabled)
            {
                return command == null ? "No gizmo " + label + "\n" : "Disabled: " + command.disabledReason + "\n";
            }

            // ProcessInput comes before a GUI pass, so any window the gizmo opened is drawn and
            // appears in the Frame.
            command.ProcessInput();
            Find.WindowStack.WindowStackOnGUI();
            return Frame();
        }

        /// <summary>Clicks at the centre of what the last frame drew with that text (or starting with it), then draws again.</summary>
        private static string Click(string text)
        {
            // An exact match wins over a prefix match. Both compare ordinally, and among several
            // candidates the first one drawn is used.
            DrawnWidget widget = Widgets.Drawn.FirstOrDefault(w => w.Text == text)
                ?? Widgets.Drawn.FirstOrDefault(w => w.Text != null && w.Text.StartsWith(text, StringComparison.Ordinal));
            if (widget == null)
            {
                return "Nothing drawn with the text " + text + "\n";
            }

            // The first pass delivers the pending click at the widget's centre. The second pass
            // draws the state that follows, so Frame shows the result of the click.
            Widgets.PendingClick = widget.Rect.center;
            Find.WindowStack.WindowStackOnGUI();
            Find.WindowStack.WindowStackOnGUI();
            return "Clicked " + widget.Kind + " " + widget.Text + "\n" + Frame();
        }

        /// <summary>The open windows, then the labels, buttons and textures of the last frame in order.</summary>
        private static string Frame()
        {
            var output = new StringBuilder();
            output.AppendLine("Windows: " + (Find.WindowStack.Windows.Count == 0 ? "none" : string.Join(", ", Find.WindowStack.Windows.Select(w => w.GetType().Name))));
            // Boxes are left out. Continued lines of multi-line text are indented under their
            // widget.
            foreach (DrawnWidget widget in Widgets.Drawn.Where(w => w.Kind != "box"))
            {
                output.AppendLine("  " + widget.Kind + (widget.Enabled ? string.Empty : " (disabled)") + ": " + widget.Text?.Replace("\n", "\n      "));
            }

            return output.ToString();
        }

        private static string Spawn(string kindName)
        {
            // An unknown kind name returns a message instead of logging the error that GetNamed
            // would.
            PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamedSilentFail(kindName);
            if (kind == null)
            {
                return "No pawn kind " + kindName + "\n";
            }

            Pawn pawn = PawnGenerator.GeneratePawn(kind, Faction.OfPlayer);
            // This picks a random cell without a building within 3 cells of (10, 0, 5). The return
            // value is not checked.
            CellFinder.TryRandomClosewalkCellNear(new IntVec3(10, 0, 5), Map, 3, out IntVec3 cell);
            GenSpawn.Spawn(pawn, cell, Map);
            return "Spawned " + Describe(pawn) + "\n";
        }

        private static string Pawns()
        {
            var output = new StringBuilder();
            Map.mapPawns.AllPawns.ForEach(p => output.AppendLine("map: " + Describe(p)));
            // Pawns inside corpses are not on the map's pawn list, so they are listed separately.
            Map.listerThings.AllThings.OfType<Corpse>().ToList().ForEach(c => output.AppendLine("corpse at " + c.Position + ": " + Describe(c.InnerPawn)));
            Find.WorldPawns.AllPawnsAliveOrDead.ToList().ForEach(p => output.AppendLine("world: " + Describe(p)));
            return output.ToString();
        }

        /// <summary>
        /// An example result: "Colonist 'First Nick Last' alive, Player colony, ..., skills
        /// Shooting=5+Minor". A passion of None adds no suffix.
        /// </summary>
        private static string Describe(Pawn pawn) =>
            pawn.kindDef.defName + " '" + pawn.Name?.ToStringFull + "' " + (pawn.Dead ? "dead" : "alive") + ", " + (pawn.Faction?.Name ?? "no faction")
            + ", " + pawn.ThingID + " at " + pawn.Position + ", age " + pawn.ageTracker.AgeBiologicalYears + ", " + pawn.story.Childhood?.defName
            + "/" + pawn.story.Adulthood?.defName + ", skills " + string.Join(" ", pawn.skills.skills.Select(s => s.def.defName + "=" + s.Level + (s.passion == Passion.None ? string.Empty : "+" + s.passion)));

        /// <summary>A pawn on the map, in a corpse or among the world pawns, by ThingID, full name or short name.</summary>
        public static Pawn FindPawn(string key) =>
            Map.mapPawns.AllPawns.Concat(Map.listerThings.AllThings.OfType<Corpse>().Select(c => c.InnerPawn)).Concat(Find.WorldPawns.AllPawnsAliveOrDead)
                .FirstOrDefault(p => p.ThingID == key || p.Name?.ToStringFull == key || p.LabelShortCap == key);

        private static string Draws(Action draw)
        {
            // GenDraw.Drawn only grows, so the calls made by draw are the entries after the count
            // taken here.
            int start = GenDraw.Drawn.Count;
            draw();
            return string.Concat(GenDraw.Drawn.Skip(start).Select(d => "  " + d + "\n"));
        }
    }

    /// <summary>The game's page for one mod's settings: its category as the title, then its contents.</summary>
    public sealed class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            // This gives the window the close button.
            doCloseX = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            // The title takes the top 35 units. The mod's contents start 5 units below it and fill
            // the rest, which is the window height minus 40.
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }
    }
}
