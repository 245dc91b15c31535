// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>The buttons of a popup editor; a change lays the owner editor out again.</summary>
    public class EditorButtonCollection : ChangeNotifyingCollection<EditorButton>
    {
        internal EditorButtonCollection(RepositoryItem owner)
            : base(owner.OnChanged)
        {
        }
    }
}
