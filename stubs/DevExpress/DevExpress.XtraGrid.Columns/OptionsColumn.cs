// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.Utils;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>
    /// A column's behaviour: its cells can be changed when AllowEdit and not ReadOnly (nor its ColumnEdit ReadOnly);
    /// AllowSort True or False overrides the view's OptionsCustomization.AllowSort. The rest is held only.
    /// </summary>
    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool ReadOnly { get; set; }
        public DefaultBoolean AllowSort { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean AllowGroup { get; set; }
        public bool AllowIncrementalSearch { get; set; }
        /// <summary>
        /// False by default here; true in DevExpress.
        /// </summary>
        public bool AllowMove { get; set; }
    }
}
