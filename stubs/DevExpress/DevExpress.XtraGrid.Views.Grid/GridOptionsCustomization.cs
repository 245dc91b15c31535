// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>AllowSort lets a click on a column header sort the rows; AllowColumnMoving lets the user drag columns. The rest is held only.</summary>
    public class GridOptionsCustomization
    {
        public bool AllowColumnMoving { get; set; } = true;
        public bool AllowFilter { get; set; }
        /// <summary>
        /// False by default here; true in DevExpress.
        /// </summary>
        public bool AllowGroup { get; set; }
        public bool AllowSort { get; set; } = true;
    }
}
