// A plain stand-in for the game's windows, widgets and inspector tabs, not the game: nothing is rendered.
// Widgets keep what was drawn (text and rect on screen), and a click set at a rect or on a drawn label is
// taken by the first button drawn there in the next frame, the top window's first.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace Verse
{
    /// <summary>
    /// Drawing calls resolve to screen rects through the GUI offset stack, which windows and scroll
    /// views push and pop, so a stored click only hits a button drawn while its enclosing group is
    /// open.
    /// </summary>
    public enum GameFont { Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor;

        /// <summary>Lines of 7-unit characters wrapped at the width, 22 high (32 in the medium font).</summary>
        public static float CalcHeight(string text, float width) =>
            (Font == GameFont.Medium ? 32f : 22f) * Math.Max(1f, (float)Math.Ceiling(text.Length * 7f / width));
    }

    public static class Widgets
    {
        public static readonly List<(string text, Rect rect)> Drawn = new List<(string, Rect)>();
        private static Vector2? click;

        public static void ClickAt(Rect screenRect) => click = screenRect.center;

        /// <summary>Clicks the last place where the text was drawn.</summary>
        public static void Click(string text) => ClickAt(Drawn.Last(d => d.text == text).rect);

        private static Rect OnScreen(Rect rect) => new Rect(rect.x + GUI.Offset.x, rect.y + GUI.Offset.y, rect.width, rect.height);

        public static void Label(Rect rect, string label) => Drawn.Add((label, OnScreen(rect)));

        public static bool ButtonText(Rect rect, string label)
        {
            Label(rect, label);
            return ButtonInvisible(rect);
        }

        /// <summary>
        /// Unlike the game's button, which reads mouse events, this one only consumes the point
        /// stored by ClickAt, and the doMouseoverSound argument is ignored.
        /// </summary>
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true)
        {
            if (click is not Vector2 at || !OnScreen(butRect).Contains(at))
                return false;
            click = null;
            return true;
        }

        public static void HyperlinkWithIcon(Rect rect, RimWorld.Dialog_InfoCard.Hyperlink hyperlink, string text) => Label(rect, text);

        /// <summary>
        /// Only shifts the offset by the scroll position; the game's scroll view also clips its
        /// content and draws scrollbars.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) =>
            GUI.Push(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y);

        public static void EndScrollView() => GUI.EndGroup();

        /// <summary>
        /// These draw nothing here, while the game's versions paint lines and boxes.
        /// </summary>
        public static void DrawLineVertical(float x, float y, float length) { }
        public static void DrawLineHorizontal(float x, float y, float length) { }
        public static void DrawLine(Vector2 start, Vector2 end, Color color, float width) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawMenuSection(Rect rect) { }
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// The game shows the tip only on mouseover; here it is recorded as drawn text at the rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) => Widgets.Label(rect, tip);
    }

    public class TabRecord
    {
        public string label;
        public Action clickedAction;
        private readonly Func<bool> selectedGetter;

        public TabRecord(string label, Action clickedAction, Func<bool> selected)
        {
            this.label = label;
            this.clickedAction = clickedAction;
            selectedGetter = selected;
        }

        public bool Selected => selectedGetter();
    }

    public static class TabDrawer
    {
        /// <summary>Tabs stand in a row on the rect's top edge; a clicked tab runs its action.</summary>
        public static TabRecord DrawTabs(Rect baseRect, List<TabRecord> tabs, float maxTabWidth)
        {
            float width = Mathf.Min(maxTabWidth, baseRect.width / Math.Max(1, tabs.Count));
            TabRecord clicked = null;
            for (int i = 0; i < tabs.Count; i++)
                if (Widgets.ButtonText(new Rect(baseRect.x + i * width, baseRect.y - 32f, width, 32f), tabs[i].label))
                    clicked = tabs[i];
            clicked?.clickedAction();
            return clicked;
        }
    }

    public abstract class Window
    {
        public bool doCloseX, forcePause, absorbInputAroundWindow, resizeable, doWindowBackground;
        public Rect windowRect;

        protected virtual float Margin => 18f;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);

        internal void WindowOnGUI()
        {
            // Window flags such as doCloseX are ignored here, while the game acts on them when it
            // draws the window.
            GUI.BeginGroup(new Rect(windowRect.x + Margin, windowRect.y + Margin, 0f, 0f));
            DoWindowContents(new Rect(0f, 0f, windowRect.width - Margin * 2f, windowRect.height - Margin * 2f));
            GUI.EndGroup();
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        /// <summary>Opens the window at its initial size in the middle of a 1920 by 1080 screen.</summary>
        public void Add(Window window)
        {
            Vector2 size = window.InitialSize;
            window.windowRect = new Rect((1920f - size.x) / 2f, (1080f - size.y) / 2f, size.x, size.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window) => Windows.Remove(window);

        /// <summary>One frame: forgets the last frame's drawing and draws every open window, the top one first.</summary>
        public void WindowStackOnGUI()
        {
            Widgets.Drawn.Clear();
            foreach (Window window in Enumerable.Reverse(Windows.ToList()))
                window.WindowOnGUI();
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public Action buttonAAction;

        public override Vector2 InitialSize => new Vector2(640f, 460f);

        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct) =>
            new Dialog_MessageBox { text = text, buttonAAction = confirmedAct };

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, inRect.height - 40f), text);
            float half = inRect.width / 2f;
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, half - 10f, 35f), "Confirm"))
            {
                buttonAAction();
                Close();
            }
            else if (Widgets.ButtonText(new Rect(half + 10f, inRect.height - 35f, half - 10f, 35f), "Cancel"))
                Close();
        }
    }

    public abstract class InspectTabBase
    {
        public string labelKey;
        public Vector2 size;

        public virtual bool IsVisible => true;
        protected abstract void FillTab();
        public virtual void OnOpen() { }

        /// <summary>The stand-in has no inspector pane, so there is no open tab to close.</summary>
        protected void CloseTab() { }
    }

    public abstract class ITab : InspectTabBase
    {
        protected Pawn SelPawn => Find.Selector.SingleSelectedThing as Pawn;
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> sharedInstances = new Dictionary<Type, InspectTabBase>();

        public static InspectTabBase GetSharedInstance(Type tabType)
        {
            if (!sharedInstances.TryGetValue(tabType, out InspectTabBase tab))
                sharedInstances[tabType] = tab = (InspectTabBase)Activator.CreateInstance(tabType);
            return tab;
        }
    }
}

namespace RimWorld
{
    public class Dialog_InfoCard
    {
        public struct Hyperlink
        {
            public Def def;

            public Hyperlink(Def def, int statIndex = -1) => this.def = def;
        }
    }

    public static class TexUI
    {
        public static readonly Color HighlightLineResearchColor = new Color(0.93f, 0.83f, 0.42f);
        public static readonly Color DefaultLineResearchColor = new Color(0.3f, 0.3f, 0.3f);
        public static readonly Color DefaultBorderResearchColor = new Color(0.5f, 0.5f, 0.5f);
    }
}
