// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>Held only: the grid here always focuses whole rows.</summary>
    public enum DrawFocusRectStyle
    {
        RowFocus
    }
}
