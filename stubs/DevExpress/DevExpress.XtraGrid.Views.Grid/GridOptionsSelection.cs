// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>Held only: the grid here highlights the focused row, and keeps it highlighted when it loses the focus.</summary>
    public class GridOptionsSelection
    {
        public bool EnableAppearanceFocusedCell { get; set; }
        public bool EnableAppearanceHideSelection { get; set; }
    }
}
