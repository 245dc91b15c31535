// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Windows.Forms;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// An editor: a control showing EditValue. Its Properties are the repository item that the registry gives for its
    /// EditorTypeName (the class name unless overridden), made on first use.
    /// </summary>
    public class BaseEdit : Control
    {
        private RepositoryItem FProperties;
        private object FEditValue;

        public virtual string EditorTypeName
        {
            // This stub uses the class name, so a subclass needs its own registration; DevExpress
            // editors return a fixed name.
            get { return GetType().Name; }
        }

        public RepositoryItem Properties
        {
            get
            {
                if (FProperties == null)
                {
                    FProperties = EditorRegistrationInfo.Default.CreateRepositoryItem(EditorTypeName);
                    FProperties.OwnerEdit = this;
                }
                return FProperties;
            }
        }

        public virtual object EditValue
        {
            get { return FEditValue; }
            set
            {
                FEditValue = value;
                UpdateDisplay();
            }
        }

        public bool IsModified { get; set; }

        /// <summary>Gives a grid cell's in-place editor the column's repository item.</summary>
        internal void SetProperties(RepositoryItem properties)
        {
            FProperties = properties;
        }

        /// <summary>Shows EditValue again.</summary>
        internal virtual void UpdateDisplay()
        {
        }

        /// <summary>Applies changed Properties.</summary>
        internal virtual void OnPropertiesChanged()
        {
            UpdateDisplay();
        }
    }
}
