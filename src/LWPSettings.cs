/*
 * Stores the one debug option in mod settings, shows it as a checkbox in the mod's settings
 * window, and exposes the loaded settings through a static property.
 */
using Verse;
using UnityEngine;

namespace LimworldPawnMod
{
    public sealed class LWPSettings : ModSettings
    {
        public bool lwpEnableDebugRecruitAnyPawn = false;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref lwpEnableDebugRecruitAnyPawn, "lwpEnableDebugRecruitAnyPawn", false);
        }
    }

    public sealed class LWPMod : Mod
    {
        public static LWPSettings SettingsRef { get; private set; }

        public LWPMod(ModContentPack content)
            : base(content)
        {
            // Assigned once when the game builds the mod; the checkbox below writes straight into
            // this instance.
            SettingsRef = GetSettings<LWPSettings>();
        }

        public override string SettingsCategory()
        {
            return "Limworld Pawn Mod";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("LWPIP_SettingsTitle".Translate().ToString());
            listing.GapLine();

            listing.CheckboxLabeled(
                "LWPIP_SettingEnableDebugRecruitAnyPawn".Translate().ToString(),
                ref SettingsRef.lwpEnableDebugRecruitAnyPawn,
                "LWPIP_SettingEnableDebugRecruitAnyPawnDesc".Translate().ToString());

            listing.End();
            // Saves on every redraw of the window, so a toggle persists without waiting for the
            // window to close.
            SettingsRef.Write();
        }
    }
}
