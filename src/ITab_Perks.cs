/*
 * Adds a pawn-panel tab for colonists and colony prisoners that works as a button for the perks
 * window. Opening the tab toggles a Window_Perks on the window stack, and the tab body closes
 * itself at once.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace PawnMastery
{
    /// <summary>
    /// RimWorld tab that appears in the pawn's information panel (like Health or Gear).
    /// Clicking it opens the perks window for the selected pawn.
    /// </summary>
    public class ITab_Perks : ITab
    {
        public ITab_Perks()
        {
            labelKey = "PM_TabPerks";
            // A height of 1 keeps the tab panel almost empty, since FillTab closes it right away.
            size     = new Vector2(200f, 1f);
        }

        public override bool IsVisible
        {
            get
            {
                var pawn = SelPawn;
                return pawn != null && (pawn.IsColonist || pawn.IsPrisonerOfColony);
            }
        }

        protected override void FillTab()
        {
            // The tab itself shows nothing; the perks window does the drawing.
            CloseTab();
        }

        public override void OnOpen()
        {
            base.OnOpen();
            // Toggle: if a perks window is already open, close it instead of opening another.
            var existing = Find.WindowStack.Windows.OfType<Window_Perks>().FirstOrDefault();
            // Only the first open perks window is checked, whatever pawn it shows. Clicking while
            // one is open closes it rather than switching to the newly selected pawn.
            if (existing != null)
                existing.Close(false);
            else if (SelPawn != null)
                Find.WindowStack.Add(new Window_Perks(SelPawn));
        }
    }
}
