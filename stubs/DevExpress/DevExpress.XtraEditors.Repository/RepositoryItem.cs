// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The settings of an editor: of a standalone editor (which owns it, OwnerEdit) or of a grid column (ColumnEdit).
    /// Changes made between BeginUpdate and EndUpdate reach the owner editor at EndUpdate.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        private int FUpdateCount;

        /// <summary>Overridden by RepositoryItemFilterEdit; nothing here reads it (an editor finds its item by BaseEdit.EditorTypeName).</summary>
        public virtual string EditorTypeName
        {
            get { return ""; }
        }

        public BaseEdit OwnerEdit { get; internal set; }
        public string Name { get; set; }
        public string NullText { get; set; } = "";
        public bool ReadOnly { get; set; }
        public bool AutoHeight { get; set; }
        public BorderStyles BorderStyle { get; set; }
        public AccessibleRole AccessibleRole { get; set; }
        public DefaultBoolean AllowNullInput { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();

        public virtual string GetDisplayText(object editValue)
        {
            return editValue == null ? NullText : editValue.ToString();
        }

        /// <summary>
        /// This stub ignores the format, unlike DevExpress, which formats the value with it.
        /// </summary>
        public virtual string GetDisplayText(FormatInfo format, object editValue)
        {
            return GetDisplayText(editValue);
        }

        /// <summary>Overridden by RepositoryItemFilterEdit; nothing here calls it (a grid cell's editor gets the column's item itself).</summary>
        public virtual void Assign(RepositoryItem item)
        {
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
