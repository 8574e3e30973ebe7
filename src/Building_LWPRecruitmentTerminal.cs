/*
 * A console building that adds one command opening the recruitment window after the base gizmos.
 * The command is disabled with a reason while a power component exists and is off. The channel key
 * is read from the def's extension.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace LimworldPawnMod
{
    public class Building_LWPRecruitmentTerminal : Building
    {
        /// <summary>
        /// Loaded once, falling back to the bad-texture placeholder when the icon is not found.
        /// </summary>
        private static readonly Texture2D OpenWindowIcon = ContentFinder<Texture2D>.Get("Things/Building/Misc/CommsConsole", false) ?? BaseContent.BadTex;

        /// <summary>
        /// Null when the def has no terminal extension.
        /// </summary>
        public string ChannelKey => def?.GetModExtension<LWPRecruitmentTerminalDefExtension>()?.channelKey;

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            Command_Action openWindow = new Command_Action
            {
                defaultLabel = "LWPIP_CommandRecruitmentTerminalLabel".Translate(),
                defaultDesc = "LWPIP_CommandRecruitmentTerminalDesc".Translate(),
                icon = OpenWindowIcon,
                action = OpenRecruitmentWindow
            };

            if (!CanUseNow(out string reason))
            {
                openWindow.Disable(reason);
            }

            yield return openWindow;
        }

        /// <summary>
        /// A building with no power component is always usable.
        /// </summary>
        public bool CanUseNow(out string reason)
        {
            CompPowerTrader power = GetComp<CompPowerTrader>();
            if (power != null && !power.PowerOn)
            {
                reason = "LWPIP_RadioNeedsPower".Translate();
                return false;
            }

            reason = null;
            return true;
        }

        private void OpenRecruitmentWindow()
        {
            Find.WindowStack.Add(new Window_LWPRecruitmentTerminal(this));
        }
    }
}
