/*
 * Shows one colonist's perk trees, one tab per skill, and lets the player acquire perks or reset a
 * skill's spent points for silver. Each frame DoWindowContents asks the game's perk-system
 * component for point totals, then draws a header with points and buttons, the skill tabs, the
 * left detail panel for _selectedPerk and the right tree panel for _selectedSkill. The selected
 * skill, selected perk and the two scroll positions are shared state: tab clicks and node clicks
 * change them, and the detail panel and tree read them. A reset goes button, then TryResetPerks,
 * then a confirmation dialog, then ConsumeSilver, then the component's ResetSkillPerks.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace PawnMastery
{
    /// <summary>
    /// Displays the Perk tree for a specific colonist, organised by skill tab.
    /// Left panel shows the selected perk's details and the acquire/lock button.
    /// Right panel renders the skill's Perk DAG inside a scrollable view.
    /// The acquire button persists at the bottom of the left panel without scrolling.
    /// Tabs are rendered as a native TabDrawer control.
    /// </summary>
    public class Window_Perks : Window
    {
        // ------------------------------------------------------------------
        // Silver charged per spent perk point when resetting perks.
        // ------------------------------------------------------------------
        private const int SilverPerPoint = 50;
        /// <summary>
        /// Colonist whose perks are shown and changed; set once in the constructor.
        /// </summary>
        private readonly Pawn _pawn;
        /// <summary>
        /// Skill whose tab is active; null only when no loaded perk names a skill, and then the
        /// header and right panel are skipped.
        /// </summary>
        private SkillDef _selectedSkill;
        /// <summary>
        /// Perk shown in the left panel; null shows the hint text instead. Cleared by tab switches,
        /// resets, dev recalculation and a second click on the same node.
        /// </summary>
        private PerkDef _selectedPerk;

        /// <summary>
        /// Scroll offset of the tree view; set back to zero when the tab changes so a new tree
        /// starts at its top-left corner.
        /// </summary>
        private Vector2 _treeScrollPos = Vector2.zero;
        private readonly List<SkillDef> _skillsWithPerks;
        /// <summary>
        /// One tab per entry of _skillsWithPerks, in the same order.
        /// </summary>
        private List<TabRecord> _tabRecords;

        // ------------------------------------------------------------------
        // Layout constants
        // ------------------------------------------------------------------
        private const float LeftW = 390f;
        private const float TabH = 36f;
        private const float NodeW = 140f;
        /// <summary>
        /// A node is 140 by 50 inside a 190 by 80 grid cell, which leaves a 50-unit horizontal gap
        /// for prerequisite lines and a 30-unit gap between rows.
        /// </summary>
        private const float NodeH = 50f;
        private const float CellW = 190f;
        private const float CellH = 80f;
        private const float BtnH = 38f;
        /// <summary>
        /// TreePadX and TreePadY offset the tree from its panel edge.
        /// </summary>
        private const float TreePadX = 20f;
        private const float TreePadY = 16f;
        /// <summary>
        /// Height of one line of text, and the width kept free for a vertical scrollbar.
        /// </summary>
        private const float LineH = 20f;
        private const float ScrollBarW = 16f;
        private const float ResetBtnW = 110f;
        private const float RecalcBtnW = 80f;
        private const float ResetBtnH = 28f;
        /// <summary>
        /// Scroll offset of the detail text; set back to zero whenever a different perk or tab is
        /// selected.
        /// </summary>
        private Vector2 _detailScrollPos;

        // ------------------------------------------------------------------
        // Colours
        // ------------------------------------------------------------------
        private static readonly Color ColNodeAvailable = new Color(0.08235294f, 0.09803922f, 0.11372549f);
        private static readonly Color ColNodeAcquired = new Color(0f, 0.2509804f, 0.2509804f);
        private static readonly Color ColNodeLocked = new Color(0.08f, 0.09f, 0.11f);
        private static readonly Color ColDivider = new Color(0.30f, 0.28f, 0.22f);
        private static readonly Color ColAcquiredLabel = new Color(0.95f, 0.78f, 0.22f);
        private static readonly Color ColStatValue = new Color(0.65f, 0.90f, 0.65f);
        private static readonly Color ColHint = new Color(0.45f, 0.45f, 0.45f);

        // ------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------

        /// <summary>Creates the Perk window for the specified pawn.</summary>
        public Window_Perks(Pawn pawn)
        {
            _pawn = pawn;
            // Skill list has to exist before the default selection and the tab records are built
            // from it.
            _skillsWithPerks = BuildSkillList();
            // First tab is preselected; with no skills the window opens with nothing selected.
            _selectedSkill = _skillsWithPerks.Count > 0 ? _skillsWithPerks[0] : null;

            doCloseX = true;
            forcePause = false;
            absorbInputAroundWindow = false;
            resizeable = false;
            doWindowBackground = true;

            // Called after _skillsWithPerks is set, since the tabs are built from that list.
            BuildTabRecords();
        }

        /// <summary>
        /// Rebuilds the TabRecord list from the current skill list.
        /// Must be called after _skillsWithPerks is populated.
        /// </summary>
        private void BuildTabRecords()
        {
            _tabRecords = new List<TabRecord>();
            foreach (SkillDef skill in _skillsWithPerks)
            {
                // Each tab's two closures refer to its own skill through this local copy.
                SkillDef captured = skill;
                _tabRecords.Add(new TabRecord(
                    captured.LabelCap,
                    () =>
                    {
                        // Switching tabs also clears the perk and both scrolls, so the detail
                        // panel never shows a perk from another skill's tree.
                        _selectedSkill = captured;
                        _selectedPerk = null;
                        _treeScrollPos = Vector2.zero;
                        _detailScrollPos = Vector2.zero;
                    },
                    () => (_selectedSkill == captured)
                ));
            }
        }

        /// <summary>Sizes the window to fit the detail panel and the tree area at a fixed height.</summary>
        public override Vector2 InitialSize
        {
            get
            {
                // Width is 390 + 5 + 956 = 1351 plus the window margin on both sides; height stays
                // fixed at 700.
                const float treeAreaWidth = 956f;
                float w = LeftW + 5f + treeAreaWidth + Margin * 2f;
                return new Vector2(w, 700f);
            }
        }

        // ------------------------------------------------------------------
        // Main draw
        // ------------------------------------------------------------------

        /// <summary>Renders the full window contents.</summary>
        public override void DoWindowContents(Rect inRect)
        {
            // Title uses the medium font, and the font is set back to small right after so the
            // later labels are not drawn at the larger size.
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width * 0.5f, TabH),
                "PM_WindowTitle".Translate(_pawn.LabelShortCap));
            Text.Font = GameFont.Small;

            if (_selectedSkill != null)
            {
                // Component may be missing, so every read below falls back to 0 points and 0
                // spent.
                GameComponent_PerkSystem comp = Current.Game?.GetComponent<GameComponent_PerkSystem>();
                int points = comp?.GetPerkPoints(_pawn, _selectedSkill) ?? 0;
                int spent = comp?.GetSpentPerkPoints(_pawn, _selectedSkill) ?? 0;
                // Reset fee grows with points already spent, e.g. 3 spent points cost 3 × 50 = 150
                // silver.
                int cost = spent * SilverPerPoint;

                // btnY is the buttons' y offset; rw walks leftward from the right edge, and
                // each button takes its slot in turn.
                float btnY = 4f;
                float rw = inRect.width - 30f;
                Rect resetRect;
                bool canReset;

                // Recalculate button only appears in developer mode and takes the rightmost slot,
                // pushing the reset button and points label left.
                if (Prefs.DevMode)
                {
                    // With a width of 1000, rw goes 970 → 890 (recalc at x 890) → 884; without dev
                    // mode it stays 970.
                    rw -= RecalcBtnW;
                    Rect recalcRect = new Rect(rw, btnY, RecalcBtnW, ResetBtnH);
                    if (Widgets.ButtonText(recalcRect, "PM_RecalcPerks".Translate()))
                    {
                        comp?.RecalculateSkillPerkPoints(_pawn, _selectedSkill);
                        _selectedPerk = null;
                    }
                    TooltipHandler.TipRegion(recalcRect, "PM_RecalcCostTip".Translate());
                    rw -= 6f;
                }

                // Reset button sits left of the recalc button or of the right edge, e.g. 884 − 110
                // = 774 in dev mode.
                rw -= ResetBtnW;
                resetRect = new Rect(rw, btnY, ResetBtnW, ResetBtnH);
                // Reset needs at least one spent point and enough silver in storage; otherwise the
                // button is tinted grey.
                canReset = spent > 0 && cost <= CountAvailableSilver();
                GUI.color = canReset ? Color.white : new Color(0.5f, 0.5f, 0.5f);
                // A grey button stays clickable, and TryResetPerks tells the player why it refuses.
                if (Widgets.ButtonText(resetRect, "PM_ResetPerks".Translate()))
                    TryResetPerks(comp, spent, cost);
                GUI.color = Color.white;
                TooltipHandler.TipRegion(resetRect,
                    "PM_ResetCostTip".Translate(spent, SilverPerPoint, cost));

                // Points label is right-aligned to end 6 units left of the reset button, gold when
                // points are available and grey at zero.
                rw -= 6f;
                GUI.color = points > 0 ? new Color(0.95f, 0.82f, 0.22f) : new Color(0.6f, 0.6f, 0.6f);
                Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(new Rect(0f, 0f, rw, TabH),
                    "PM_PerkPoints".Translate(_selectedSkill.LabelCap, points));
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
            }

            // Tab area
            const float tabAreaY = 80f;
            // Tab strip and both panels share the area below the first 80 units, which hold the
            // title and header buttons.
            Rect tabRect = new Rect(0f, tabAreaY, inRect.width, inRect.height - tabAreaY);
            TabDrawer.DrawTabs(tabRect, _tabRecords, 150f);

            // Panels
            Rect leftRect = new Rect(tabRect.x, tabRect.y, LeftW, tabRect.height);
            // Left panel is drawn before the divider and the right panel, all with the tab area's
            // top edge.
            DrawPerkDetail(leftRect);

            GUI.color = ColDivider;
            Widgets.DrawLineVertical(leftRect.xMax + 1f, tabRect.y, tabRect.height);
            GUI.color = Color.white;

            // Right panel starts 3 units past the divider line and takes the remaining width.
            Rect rightRect = new Rect(leftRect.xMax + 4f, tabRect.y,
                                     tabRect.width - LeftW - 4f, tabRect.height);
            DrawRightPanel(rightRect);
        }

        /// <summary>Draws the left detail panel with acquire button.</summary>
        private void DrawPerkDetail(Rect rect)
        {
            // Group makes every rect below local to the panel, so each return path in this method
            // must end the group first.
            GUI.BeginGroup(rect);
            float padding = 10f;
            float w = rect.width - padding * 2f;

            // With nothing selected only the centred hint is drawn.
            if (_selectedPerk == null)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = ColHint;
                Widgets.Label(new Rect(0f, 0f, rect.width, rect.height), "PM_SelectPerkHint".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.EndGroup();
                return;
            }

            GameComponent_PerkSystem comp = Current.Game?.GetComponent<GameComponent_PerkSystem>();
            bool acquired = comp?.HasPerk(_pawn, _selectedPerk) ?? false;
            // These three flags decide the acquire button's state and the cost label's tint.
            bool prereqsMet = PrereqsMet(_selectedPerk, comp);
            int points = comp?.GetPerkPoints(_pawn, _selectedSkill) ?? 0;
            // Points are read for the selected skill, so a perk is only affordable from its own
            // tab's pool.
            bool canAfford = points >= _selectedPerk.cost;

            float y = 8f;

            Text.Font = GameFont.Medium;
            float titleH = Text.CalcHeight(_selectedPerk.LabelCap, w);
            Widgets.Label(new Rect(padding, y, w, titleH), _selectedPerk.LabelCap);
            Text.Font = GameFont.Small;
            y += titleH + 4f;
            GUI.color = ColDivider;
            Widgets.DrawLineHorizontal(padding, y, w);
            GUI.color = Color.white;
            y += 6f;

            // Everything below the title and divider belongs to the scroll area, which begins
            // here.
            float buttonAreaTop = y;

            // Bottom 54 units are kept for the acquire button: it sits 8 below that band's top and
            // is 38 high, leaving 8 below it, and it is drawn outside the scroll view so it never
            // scrolls.
            float bottomBtnTotalH = 54f;

            DrawAcquireButton(new Rect(padding, rect.height - bottomBtnTotalH + 8f,
                                       w, BtnH), acquired, prereqsMet, canAfford, comp);

            // Scroll viewport fills the gap between the title and the button band; if that gap is
            // under 10 the details are skipped and only the button shows.
            float scrollViewportH = rect.height - buttonAreaTop - bottomBtnTotalH;
            if (scrollViewportH < 10f)
            {
                GUI.EndGroup();
                return;
            }

            Rect outerScrollRect = new Rect(0f, buttonAreaTop, rect.width, scrollViewportH);

            float innerContentW = rect.width;

            // Content height is measured ahead of drawing, since the scroll view needs its inner
            // size before any label is placed.
            float contentH = CalcDetailContentHeight(w, acquired);
            bool needsVScroll = contentH > scrollViewportH;
            // When content overflows, the inner width shrinks by 16 to leave space for the
            // vertical scrollbar.
            float innerViewW = needsVScroll ? innerContentW - ScrollBarW : innerContentW;

            // Inner rect is at least as tall as the viewport, so short content does not leave a
            // smaller scroll area.
            float viewportContentH = Mathf.Max(contentH, scrollViewportH);
            Rect innerContentRect = new Rect(0f, 0f, innerViewW, viewportContentH);

            Widgets.BeginScrollView(outerScrollRect, ref _detailScrollPos, innerContentRect);

            float cy = 4f;

            if (!string.IsNullOrEmpty(_selectedPerk.description))
            {
                GUI.color = new Color(0.8f, 0.8f, 0.8f);
                float descH = Text.CalcHeight(_selectedPerk.description, w);
                Widgets.Label(new Rect(padding, cy, w, descH), _selectedPerk.description);
                GUI.color = Color.white;
                cy += descH + 8f;
            }

            if (_selectedPerk.statOffsets.Count > 0)
            {
                DrawSectionHeader(ref cy, padding, w, "PM_Effects".Translate() + ":");
                foreach (StatModifier mod in _selectedPerk.statOffsets)
                {
                    // Positive values get an explicit sign and at most two decimals, e.g. 0.5
                    // becomes "+0.5" and −1.25 stays "-1.25".
                    string modLine = "  " + mod.stat.LabelCap + ": " +
                                     (mod.value >= 0f ? "+" : "") + mod.value.ToString("0.##");
                    GUI.color = ColStatValue;
                    float lineH = Text.CalcHeight(modLine, w);
                    Widgets.Label(new Rect(padding, cy, w, lineH), modLine);
                    GUI.color = Color.white;
                    cy += lineH;
                }

                cy += 6f;
            }

            if (_selectedPerk.hediffsToApply.Count > 0)
            {
                DrawSectionHeader(ref cy, padding, w, "PM_HediffEffects".Translate() + ":");
                foreach (HediffDef hediff in _selectedPerk.hediffsToApply)
                {
                    GUI.color = ColStatValue;
                    // Each hediff line has a fixed height of 20, which the height calculation
                    // counts the same way.
                    Widgets.Label(new Rect(padding, cy, w, LineH), "  " + hediff.LabelCap);
                    GUI.color = Color.white;
                    cy += LineH;
                }

                cy += 6f;
            }

            if (_selectedPerk.weaponBonuses.Count > 0)
            {
                DrawSectionHeader(ref cy, padding, w, "PM_WeaponBonuses".Translate() + ":");
                foreach (WeaponBonusEntry bonus in _selectedPerk.weaponBonuses)
                {
                    // Only non-zero offsets get a line, so a bonus entry with all zero offsets
                    // adds nothing but its weapons to the list below.
                    if (bonus.meleeDamageOffset != 0f)
                        cy = DrawBonusLine(cy, padding, w, "PM_WBMeleeDamage".Translate(), bonus.meleeDamageOffset, false);
                    if (bonus.meleeArmorPenetrationOffset != 0f)
                        cy = DrawBonusLine(cy, padding, w, "PM_WBMeleeAP".Translate(), bonus.meleeArmorPenetrationOffset * 100f, true);
                    if (bonus.rangedDamageOffset != 0f)
                        cy = DrawBonusLine(cy, padding, w, "PM_WBRangedDamage".Translate(), bonus.rangedDamageOffset, false);
                    if (bonus.rangedArmorPenetrationOffset != 0f)
                        cy = DrawBonusLine(cy, padding, w, "PM_WBRangedAP".Translate(), bonus.rangedArmorPenetrationOffset * 100f, true);
                }

                cy += 6f;
            }

            // Cost is hidden once the perk is owned, and it is greyed when the perk cannot be
            // bought right now.
            if (!acquired)
            {
                GUI.color = (prereqsMet && canAfford) ? Color.white : new Color(0.55f, 0.55f, 0.55f);
                Widgets.Label(new Rect(padding, cy, w, LineH),
                              "PM_Cost".Translate(_selectedPerk.cost));
                GUI.color = Color.white;
                cy += 24f;
            }

            // Target weapons
            List<ThingDef> targetWeapons = CollectTargetWeapons(_selectedPerk);
            // Weapons from all bonus entries are listed once each, as links that open the weapon's
            // info card.
            if (targetWeapons.Count > 0)
            {
                DrawSectionHeader(ref cy, padding, w,
                    "PM_TargetWeapons".Translate() + ":");
                foreach (ThingDef wDef in targetWeapons)
                {
                    Rect weaponRect = new Rect(padding, cy, w, 32f);
                    Dialog_InfoCard.Hyperlink hyperlink = new Dialog_InfoCard.Hyperlink(wDef, 0);
                    Widgets.HyperlinkWithIcon(weaponRect, hyperlink, wDef.LabelCap);
                    cy += 34f;
                }

                cy += 4f;
            }

            // Scroll view and group close in reverse of their opening order.
            Widgets.EndScrollView();
            GUI.EndGroup();
        }

        private float CalcDetailContentHeight(float contentW, bool acquired)
        {
            // Every step here has to mirror DrawPerkDetail's spacing; if one changes without the
            // other, the scroll area clips content or leaves empty space. E.g. a 40-high
            // description, two 22-high stat lines, not yet acquired: 4 + 48 + 22 + 44 + 6 + 24 + 4
            // = 152.
            float h = 4f;

            if (!string.IsNullOrEmpty(_selectedPerk.description))
                h += Text.CalcHeight(_selectedPerk.description, contentW) + 8f;

            if (_selectedPerk.statOffsets.Count > 0)
            {
                // 22 matches how far DrawSectionHeader moves y for each section title.
                h += 22f;
                foreach (StatModifier mod in _selectedPerk.statOffsets)
                {
                    string line = "  " + mod.stat.LabelCap + ": " +
                                  (mod.value >= 0f ? "+" : "") + mod.value.ToString("0.##");
                    h += Text.CalcHeight(line, contentW);
                }

                h += 6f;
            }

            if (_selectedPerk.hediffsToApply.Count > 0)
                h += 22f + _selectedPerk.hediffsToApply.Count * LineH + 6f;

            if (_selectedPerk.weaponBonuses.Count > 0)
            {
                h += 22f;
                foreach (WeaponBonusEntry bonus in _selectedPerk.weaponBonuses)
                {
                    // Counts one line per non-zero offset, in step with the checks that draw them.
                    if (bonus.meleeDamageOffset != 0f) h += LineH;
                    if (bonus.meleeArmorPenetrationOffset != 0f) h += LineH;
                    if (bonus.rangedDamageOffset != 0f) h += LineH;
                    if (bonus.rangedArmorPenetrationOffset != 0f) h += LineH;
                }

                h += 6f;
            }

            // Room for the cost line, which only appears while the perk is not owned.
            if (!acquired) h += 24f;

            List<ThingDef> targetWeapons = CollectTargetWeapons(_selectedPerk);
            if (targetWeapons.Count > 0)
                h += 22f + targetWeapons.Count * 34f + 4f;

            // Trailing 4 units of bottom padding, with no drawn counterpart.
            h += 4f;
            return h;
        }

        /// <summary>Draws the acquire/lock button at the bottom of the left panel.</summary>
        private void DrawAcquireButton(Rect btnRect, bool acquired, bool prereqsMet,
                                       bool canAfford, GameComponent_PerkSystem comp)
        {
            // Owned perks show a plain gold label in place of a button, so they cannot be bought
            // twice from here.
            if (acquired)
            {
                Widgets.DrawBoxSolid(btnRect, new Color(0.2f, 0.18f, 0.1f));
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = ColAcquiredLabel;
                Widgets.Label(btnRect, "PM_AlreadyAcquired".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            // Button only becomes clickable when both checks pass; clicking passes the perk to the
            // component, and the window re-reads state next frame.
            if (prereqsMet && canAfford)
            {
                // Without a component the click does nothing.
                if (Widgets.ButtonText(btnRect, "PM_AcquireButton".Translate()))
                    comp?.AcquirePerk(_pawn, _selectedPerk);
            }
            else
            {
                Widgets.DrawBoxSolid(btnRect, new Color(0.14f, 0.14f, 0.16f));
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = new Color(0.45f, 0.45f, 0.45f);
                // When both checks fail, the missing prerequisite message takes priority over the
                // points message.
                Widgets.Label(btnRect,
                              !prereqsMet ? "PM_PrereqNotMet".Translate()
                                  : "PM_InsufficientPoints".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
            }
        }

        private float DrawBonusLine(float y, float padding, float contentW,
                                    string label, float value, bool isPercent)
        {
            string suffix = isPercent ? "%" : "";
            // Same sign and "0.##" format as the stat lines, plus a "%" when the caller already
            // scaled the value.
            string line = "  " + label + ": " +
                          (value >= 0f ? "+" : "") + value.ToString("0.##") + suffix;
            GUI.color = ColStatValue;
            Widgets.Label(new Rect(padding, y, contentW, LineH), line);
            GUI.color = Color.white;
            return y + LineH;
        }

        private static void DrawSectionHeader(ref float y, float padding, float w, string label)
        {
            GUI.color = new Color(0.7f, 0.65f, 0.5f);
            Widgets.Label(new Rect(padding, y, w, LineH), label);
            GUI.color = Color.white;
            // Moves y 22 for a 20-high label, leaving a 2-unit gap before the first entry.
            y += 22f;
        }

        // ------------------------------------------------------------------
        // Right panel — scrollable perk tree
        // ------------------------------------------------------------------

        /// <summary>
        /// Draws the perk tree for the currently selected skill inside a scroll view.
        /// The node area is sized to fit all nodes with comfortable padding.
        /// </summary>
        private void DrawRightPanel(Rect rect)
        {
            // No skill means no tree, and no group is opened in that case.
            if (_selectedSkill == null) return;

            GameComponent_PerkSystem comp = Current.Game?.GetComponent<GameComponent_PerkSystem>();
            int points = comp?.GetPerkPoints(_pawn, _selectedSkill) ?? 0;

            GUI.BeginGroup(rect);
            Rect local = new Rect(0f, 0f, rect.width, rect.height);

            // Perks are gathered fresh from the def database each frame.
            List<PerkDef> perks = GetPerksForSkill(_selectedSkill);
            if (perks.Count == 0)
            {
                GUI.color = ColHint;
                Widgets.Label(local, "PM_NoPerks".Translate());
                GUI.color = Color.white;
                GUI.EndGroup();
                return;
            }

            Widgets.DrawMenuSection(local);

            // Rows come from uiY values compacted to consecutive indices, so gaps in uiY do not
            // leave empty rows.
            Dictionary<float, float> rowMap = BuildRowMap(perks);
            // Safe because the empty case returned above, so the map has at least one entry.
            float maxRow = rowMap.Values.Max();
            // Width fits the rightmost node plus 40 spare, e.g. a largest uiX of 4 gives 4 × 190 +
            // 140 + 40 = 940, and is never narrower than the panel minus the scrollbar allowance.
            float contentW = Mathf.Max(perks.Max(p => p.uiX) * CellW + NodeW + 40f, local.width - ScrollBarW);
            // Height likewise fits the lowest row, e.g. row 3 gives 3 × 80 + 50 + 32 = 322, or the
            // panel height minus 16 if that is larger.
            float contentH = Mathf.Max(maxRow * CellH + NodeH + 32f, local.height - ScrollBarW);
            Rect innerContent = new Rect(0f, 0f, contentW, contentH);

            Widgets.BeginScrollView(local, ref _treeScrollPos, innerContent);

            // All prerequisite lines are drawn before any node so the nodes cover the line ends.
            foreach (PerkDef perk in perks)
            {
                foreach (PerkDef req in perk.PrerequisiteDefs)
                {
                    bool reqAcquired = comp != null && comp.HasPerk(_pawn, req);
                    // Line runs from the middle of the prerequisite's right edge to the middle of
                    // this perk's left edge, e.g. a prerequisite at uiX 0, row 0 starts at (160,
                    // 41).
                    Vector2 from = new Vector2(TreePadX + req.uiX * CellW + NodeW,
                                               TreePadY + rowMap[req.uiY] * CellH + NodeH / 2f);
                    Vector2 to = new Vector2(TreePadX + perk.uiX * CellW,
                                             TreePadY + rowMap[perk.uiY] * CellH + NodeH / 2f);
                    Widgets.DrawLine(from, to,
                        reqAcquired ? TexUI.HighlightLineResearchColor : TexUI.DefaultLineResearchColor, 2f);
                }
            }

            // Node at uiX 2 in row 1 lands at (20 + 380, 16 + 80) = (400, 96).
            foreach (PerkDef perk in perks)
            {
                // rowMap is indexed by uiY here, so every perk's uiY and every prerequisite's uiY
                // must be among this skill's perks.
                Rect nodeRect = new Rect(TreePadX + perk.uiX * CellW, TreePadY + rowMap[perk.uiY] * CellH, NodeW, NodeH);
                DrawNode(nodeRect, perk, comp, points);
            }

            Widgets.EndScrollView();
            GUI.EndGroup();
        }

        /// <summary>Maps each distinct uiY value of the perks to a compact row index, in ascending order.</summary>
        private static Dictionary<float, float> BuildRowMap(List<PerkDef> perks)
        {
            // uiY values {0, 2.5, 5} become rows 0, 1 and 2; duplicate values share a row.
            List<float> rows = perks.Select(p => p.uiY).Distinct().OrderBy(y => y).ToList();
            Dictionary<float, float> result = new Dictionary<float, float>();
            for (int i = 0; i < rows.Count; i++)
                result[rows[i]] = i;
            return result;
        }

        private void DrawNode(Rect r, PerkDef perk, GameComponent_PerkSystem comp, int points)
        {
            bool acquired = comp?.HasPerk(_pawn, perk) ?? false;
            bool prereqsMet = PrereqsMet(perk, comp);
            bool selected = perk == _selectedPerk;

            // Fill priority: owned perks always use the acquired colour, then locked, then
            // available.
            Color fill = acquired ? ColNodeAcquired : !prereqsMet ? ColNodeLocked : ColNodeAvailable;
            Widgets.DrawBoxSolid(r, fill);

            if (selected)
            {
                GUI.color = Color.white;
                Widgets.DrawBox(r, 3);
            }
            else
            {
                GUI.color = TexUI.DefaultBorderResearchColor;
                Widgets.DrawBox(r, 1);
            }

            GUI.color = Color.white;
            // Label is dimmed only for perks that are neither owned nor unlocked.
            Color txtCol = (prereqsMet || acquired) ? Color.white : new Color(0.45f, 0.45f, 0.48f);

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = txtCol;
            Widgets.Label(r, perk.TreeLabelCap);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;

            // Invisible button covers the whole node, so a click anywhere on it selects the perk.
            if (Widgets.ButtonInvisible(r, true))
            {
                // Clicking the perk already selected clears the selection; any other click selects
                // the new perk and scrolls its details to the top.
                _selectedPerk = selected ? null : perk;
                _detailScrollPos = Vector2.zero;
            }
        }

        // ------------------------------------------------------------------
        // Helper — collect unique target weapons from all weaponBonuses
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns all unique ThingDefs referenced across the perk's weaponBonuses lists.
        /// </summary>
        private static List<ThingDef> CollectTargetWeapons(PerkDef perk)
        {
            List<ThingDef> result = new List<ThingDef>();
            // Nulls are skipped and duplicates removed by a linear Contains check, keeping
            // first-seen order across entries.
            foreach (WeaponBonusEntry bonus in perk.weaponBonuses)
                foreach (ThingDef d in bonus.weaponDefs)
                    if (d != null && !result.Contains(d))
                        result.Add(d);
            return result;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        /// <summary>Returns true if all PrerequisiteDefs are acquired (no comp = only if no prereqs).</summary>
        private bool PrereqsMet(PerkDef perk, GameComponent_PerkSystem comp)
        {
            // Without a component nothing counts as owned, so only perks with no prerequisites are
            // treated as unlocked.
            if (comp == null) return perk.prerequisites.Count == 0;
            // Every prerequisite must be owned; a perk with an empty prerequisite list passes.
            foreach (PerkDef req in perk.PrerequisiteDefs)
                if (!comp.HasPerk(_pawn, req)) return false;
            return true;
        }

        /// <summary>
        /// Builds the tab list by scanning all loaded PerkDefs for their Skills.
        /// Orders tabs by the skill listOrder value, descending.
        /// </summary>
        private static List<SkillDef> BuildSkillList()
        {
            // Set keeps each skill once however many perks name it; perks without a skill are left
            // out of every tab.
            HashSet<SkillDef> skills = new HashSet<SkillDef>();
            foreach (PerkDef perk in DefDatabase<PerkDef>.AllDefsListForReading)
                if (perk.skill != null) skills.Add(perk.skill);
            // Higher listOrder comes first.
            return skills.OrderByDescending(s => s.listOrder).ToList();
        }

        /// <summary>Returns all PerkDefs belonging to the specified skill.</summary>
        private static List<PerkDef> GetPerksForSkill(SkillDef skill)
        {
            // Matches by reference to the skill def.
            List<PerkDef> result = new List<PerkDef>();
            foreach (PerkDef perk in DefDatabase<PerkDef>.AllDefsListForReading)
                if (perk.skill == skill) result.Add(perk);
            return result;
        }

        // ------------------------------------------------------------------
        // Reset perks
        // ------------------------------------------------------------------

        /// <summary>
        /// Attempts to reset all perks for the selected skill.
        /// Checks silver availability first, then opens a confirmation dialog.
        /// Silver is consumed only after the player confirms.
        /// </summary>
        private void TryResetPerks(GameComponent_PerkSystem comp, int spent, int cost)
        {
            // Recount at the time of the press — the player may have moved silver since
            // DoWindowContents chose the button's tint.
            int available = CountAvailableSilver();
            // Returns with a rejection message before opening any dialog when no points are spent.
            if (spent <= 0)
            {
                Messages.Message("PM_ResetNothingToReset".Translate(),
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // Compares against the fresh count, so silver moved since the last frame is taken into
            // account.
            if (available < cost)
            {
                Messages.Message("PM_ResetInsufficientSilver".Translate(cost, available),
                                 MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // Nothing changes until the player confirms; cancelling the dialog leaves silver and
            // perks as they are.
            Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                "PM_ResetConfirm".Translate(_selectedSkill.LabelCap, spent, cost),
                () =>
                {
                    // Silver is taken before the perks are reset, using the cost computed when the
                    // button was pressed.
                    ConsumeSilver(cost);
                    comp.ResetSkillPerks(_pawn, _selectedSkill);
                    _selectedPerk = null;
                }));
        }

        /// <summary>
        /// Counts silver available in colony storage across all player-owned maps,
        /// as tracked by each map's resource counter.
        /// </summary>
        private static int CountAvailableSilver()
        {
            int total = 0;
            foreach (Map map in Find.Maps)
            {
                // Only player home maps are counted, the same filter ConsumeSilver applies.
                if (!map.IsPlayerHome) continue;
                // Uses each map's resource counter rather than walking the silver stacks.
                total += map.resourceCounter.GetCount(ThingDefOf.Silver);
            }

            return total;
        }

        /// <summary>
        /// Destroys exactly <paramref name="amount"/> silver from the spawned silver stacks
        /// of every player-owned map in sequence until the required amount is covered.
        /// </summary>
        private static void ConsumeSilver(int amount)
        {
            // Counts down across maps and stacks; if the silver found is less than the amount, the
            // loops just end with some left over.
            int remaining = amount;
            foreach (Map map in Find.Maps)
            {
                // Stops visiting maps once the full amount has been taken.
                if (remaining <= 0) break;
                if (!map.IsPlayerHome) continue;
                List<Thing> silverThings = map.listerThings.ThingsOfDef(ThingDefOf.Silver);
                // Iterate a snapshot — SplitOff and Destroy mutate the list.
                foreach (Thing silverStack in silverThings.ToList())
                {
                    if (remaining <= 0) break;
                    // With 150 to take from stacks of 100 and 80, the first is taken whole and 50
                    // is split from the second, leaving 30.
                    int take = Mathf.Min(silverStack.stackCount, remaining);
                    // DestroyMode.Vanish: remove without spawning leftovers or triggering events.
                    silverStack.SplitOff(take).Destroy(DestroyMode.Vanish);
                    // Exactly the taken amount is subtracted, so remaining reaches zero once the
                    // fee is covered.
                    remaining -= take;
                }
            }
        }
    }
}
