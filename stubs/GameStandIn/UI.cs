// Stand-in for the game: windows, widgets, listings, float menus and gizmos. Nothing is drawn; each
// widget is recorded with its absolute rect, and one pending click is tested against the buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        public static float LineHeight => Font == GameFont.Medium ? 32f : 22f;

        /// <summary>Each line wraps at about 7 units a character.</summary>
        public static float CalcHeight(string text, float width) =>
            (text ?? string.Empty).Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length * 7f / Math.Max(width, 1f)))) * LineHeight;
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    /// <summary>One recorded widget: its kind (label, button, checkbox, box or texture), text and absolute rect.</summary>
    public sealed class DrawnWidget
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;

        public override string ToString() => Kind + (Enabled ? string.Empty : " (disabled)") + " " + Rect + " " + Text;
    }

    public static class Widgets
    {
        /// <summary>What the current frame recorded.</summary>
        public static readonly List<DrawnWidget> Drawn = new List<DrawnWidget>();

        /// <summary>A click at an absolute point, taken by the first enabled button under it.</summary>
        public static Vector2? PendingClick;

        public static void Label(Rect rect, string label) => Record("label", label, rect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true) =>
            Clicked(Record("button", label, rect));

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => Clicked(Absolute(butRect));

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (Clicked(Record("checkbox", label + (checkOn ? " [x]" : " [ ]"), rect)))
            {
                checkOn = !checkOn;
            }
        }

        /// <summary>
        /// The color argument is ignored and only the rect is recorded, whereas the game fills the
        /// rect with that color.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color) => Record("box", null, rect);

        /// <summary>
        /// Draws and records nothing, whereas the game draws the menu section's background and
        /// border here.
        /// </summary>
        public static void DrawMenuSection(Rect rect)
        {
        }

        public static void DrawHighlightIfMouseover(Rect rect)
        {
        }

        public static void DrawTextureFitted(Rect outerRect, Texture tex, float scale) => Record("texture", tex?.name, outerRect);

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) =>
            GUI.BeginGroup(new Vector2(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y));

        public static void EndScrollView() => GUI.EndGroup();

        private static Rect Absolute(Rect rect) => new Rect(rect.x + GUI.Offset.x, rect.y + GUI.Offset.y, rect.width, rect.height);

        private static Rect Record(string kind, string text, Rect rect)
        {
            Rect absolute = Absolute(rect);
            Drawn.Add(new DrawnWidget { Kind = kind, Text = text, Rect = absolute, Enabled = GUI.enabled });
            return absolute;
        }

        private static bool Clicked(Rect absolute)
        {
            if (!GUI.enabled || PendingClick == null || !absolute.Contains(PendingClick.Value))
            {
                return false;
            }

            PendingClick = null;
            return true;
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public float CurHeight => curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
            GUI.BeginGroup(rect);
        }

        public void End() => GUI.EndGroup();

        public void Label(string label)
        {
            float height = Text.CalcHeight(label, rect.width);
            Widgets.Label(new Rect(0f, curY, rect.width, height), label);
            Gap(height + 2f);
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// Only advances the cursor like Gap, whereas the game also draws a horizontal line in the
        /// middle of the gap.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => Gap(gapHeight);

        /// <summary>
        /// The tooltip argument is ignored; the game shows it when the mouse is over the checkbox.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Widgets.CheckboxLabeled(new Rect(0f, curY, rect.width, Text.LineHeight), label, ref checkOn);
            Gap(Text.LineHeight + 2f);
        }
    }

    public abstract class Window
    {
        public bool forcePause;
        public bool doCloseX;
        public bool closeOnClickedOutside;
        public bool draggable;
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        protected virtual float Margin => 18f;

        public bool IsOpen => Find.WindowStack.Windows.Contains(this);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PostClose()
        {
        }

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>One frame of the window, inside its margin, and its close X, as the game's window stack draws it.</summary>
        internal void WindowOnGUI()
        {
            GUI.BeginGroup(windowRect);
            DoWindowContents(new Rect(Margin, Margin, windowRect.width - 2f * Margin, windowRect.height - 2f * Margin));
            if (doCloseX && Widgets.ButtonText(new Rect(windowRect.width - 30f, 4f, 26f, 26f), "X"))
            {
                Close();
            }

            GUI.EndGroup();
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        /// <summary>Opens the window centred on a 1920 by 1080 screen, closing an open one of its type first.</summary>
        public void Add(Window window)
        {
            Windows.Where(w => w.GetType() == window.GetType()).ToList().ForEach(w => TryRemove(w));
            Vector2 size = window.InitialSize;
            // The window is always centred on a fixed 1920 by 1080 screen, whereas the game
            // centres it on the real screen size.
            window.windowRect = new Rect((1920f - size.x) / 2f, (1080f - size.y) / 2f, size.x, size.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Remove(window))
            {
                return false;
            }

            window.PostClose();
            return true;
        }

        public bool IsOpen<T>() => Windows.OfType<T>().Any();

        /// <summary>
        /// Draws every open window once and records what they drew. A click goes to the topmost
        /// window under it; one left unused is dropped.
        /// </summary>
        public void WindowStackOnGUI()
        {
            Widgets.Drawn.Clear();
            Vector2? click = Widgets.PendingClick;
            Window target = click == null ? null : Windows.LastOrDefault(w => w.windowRect.Contains(click.Value));
            foreach (Window window in Windows.ToList())
            {
                Widgets.PendingClick = window == target ? click : null;
                window.WindowOnGUI();
            }

            Widgets.PendingClick = null;
        }
    }

    public class FloatMenuOption
    {
        public readonly string Label;
        public readonly Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>A menu of one button per option; picking one runs it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
            closeOnClickedOutside = true;
        }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 2f * Margin);

        protected override float Margin => 4f;

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 28f), options[i].Label))
                {
                    // In the game, an option with a null action is shown disabled and cannot be
                    // picked; this stub has no such check, so picking one throws a
                    // NullReferenceException.
                    options[i].action();
                    Close();
                    return;
                }
            }
        }
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture icon;

        /// <summary>What a click on the command does.</summary>
        public abstract void ProcessInput();
    }

    public class Command_Action : Command
    {
        public Action action;

        public override void ProcessInput() => action();
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>The game's info card for a def: its label and description.</summary>
    public class Dialog_InfoCard : Window
    {
        private readonly ThingDef thingDef;

        public Dialog_InfoCard(ThingDef thingDef)
        {
            this.thingDef = thingDef;
            doCloseX = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 32f), thingDef.LabelCap);
            Widgets.Label(new Rect(0f, 40f, inRect.width, inRect.height - 40f), thingDef.description);
        }
    }
}
