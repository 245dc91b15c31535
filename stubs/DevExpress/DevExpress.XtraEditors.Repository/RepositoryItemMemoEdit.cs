// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraEditors.Repository
{
    /// <summary>A multi-line text column editor. The grid wraps its text as its Appearance says; WordWrap is the editing setting.</summary>
    public class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        /// <summary>
        /// False by default here, unlike DevExpress, where it defaults to true.
        /// </summary>
        public bool WordWrap { get; set; }
    }
}
