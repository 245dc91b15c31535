// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraGrid.Columns
{
    /// <summary>Held only: the grid here has no filter.</summary>
    public class OptionsColumnFilter
    {
        public bool AllowFilter { get; set; }
    }
}
