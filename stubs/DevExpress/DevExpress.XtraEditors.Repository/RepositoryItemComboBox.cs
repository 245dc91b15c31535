// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Collections;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>The settings of a ComboBoxEdit: the items its popup list offers.</summary>
    public class RepositoryItemComboBox : RepositoryItemPopupBase
    {
        public ArrayList Items { get; } = new ArrayList();
    }
}
