// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in 002_AddIn.
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Registrator;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The settings of an editor: of a standalone editor (which owns it, OwnerEdit) or of a grid column (ColumnEdit).
    /// Changes made between BeginUpdate and EndUpdate reach the owner editor at EndUpdate.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        private int FUpdateCount;

        public virtual string EditorTypeName
        {
            get
            {
                EditorClassInfo info = EditorRegistrationInfo.Default.Find(i => i.PropertiesType == GetType());
                return info == null ? "" : info.Name;
            }
        }

        public BaseEdit OwnerEdit { get; internal set; }
        public string Name { get; set; }
        public string NullText { get; set; } = "";
        public bool ReadOnly { get; set; }
        public bool AutoHeight { get; set; } = true;
        public BorderStyles BorderStyle { get; set; }
        public AccessibleRole AccessibleRole { get; set; }
        public DefaultBoolean AllowNullInput { get; set; } = DefaultBoolean.Default;
        public AppearanceObject Appearance { get; } = new AppearanceObject();

        public virtual string GetDisplayText(object editValue)
        {
            return editValue == null ? NullText : editValue.ToString();
        }

        public virtual string GetDisplayText(FormatInfo format, object editValue)
        {
            return GetDisplayText(editValue);
        }

        public virtual void Assign(RepositoryItem item)
        {
            BeginUpdate();
            try
            {
                NullText = item.NullText;
                ReadOnly = item.ReadOnly;
                AutoHeight = item.AutoHeight;
                BorderStyle = item.BorderStyle;
                AccessibleRole = item.AccessibleRole;
                AllowNullInput = item.AllowNullInput;
            }
            finally
            {
                EndUpdate();
            }
        }

        public void BeginUpdate()
        {
            FUpdateCount++;
        }

        public void EndUpdate()
        {
            if (FUpdateCount > 0 && --FUpdateCount == 0)
                OnChanged();
        }

        internal void OnChanged()
        {
            if (FUpdateCount == 0 && OwnerEdit != null)
                OwnerEdit.OnPropertiesChanged();
        }

        public void BeginInit()
        {
            BeginUpdate();
        }

        public void EndInit()
        {
            EndUpdate();
        }
    }
}
