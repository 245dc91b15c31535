// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>ShowIndicator shows the row headers; the rest is held only (there is no group or filter panel here).</summary>
    public class GridOptionsView
    {
        public bool AutoCalcPreviewLineCount { get; set; }
        public ShowFilterPanelMode ShowFilterPanelMode { get; set; }
        /// <summary>
        /// False by default here; true in DevExpress.
        /// </summary>
        public bool ShowGroupPanel { get; set; }
        public bool ShowIndicator { get; set; } = true;
    }
}
