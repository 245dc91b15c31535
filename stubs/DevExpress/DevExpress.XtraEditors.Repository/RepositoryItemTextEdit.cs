// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemTextEdit : RepositoryItem
    {
        public TextEditStyles TextEditStyle { get; set; }
    }
}
