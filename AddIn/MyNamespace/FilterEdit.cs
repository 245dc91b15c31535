/*
 * Provides a popup editor whose text box works as a search field over a list of objects, and whose
 * value is the object picked from that list. Each change to the typed text opens the popup and
 * passes the text to FilterLookupForm.SetFilter, which narrows the list. While the popup is open,
 * Up, Down and Enter pressed in the box go to the form. The form applies a choice by setting
 * SelectedObject, which runs through the EditValue setter, so the standard popup accept path stays
 * empty. Each real change of value marks the editor modified, selects all text and raises
 * SelectedObjectChanged, first on the control and then on its repository item.
 */
namespace MyNamespace
{
    using System;
    using DevExpress.XtraEditors.Popup;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors.Repository;
    using System.Windows.Forms;
    using DevExpress.Utils.Win;
    using DevExpress.Utils;
    using System.ComponentModel;
    using DevExpress.XtraEditors.Mask;
    using DevExpress.XtraEditors.ViewInfo;
    using DevExpress.XtraEditors.Drawing;

    public class FilterEdit : PopupBaseEdit, IPopupControl
    {
        static FilterEdit()
        {
            RepositoryItemFilterEdit.RegisterFilterEdit();
        }

        public override string EditorTypeName
        {
            get { return RepositoryItemFilterEdit.FilterEditName; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new RepositoryItemFilterEdit Properties
        {
            get { return base.Properties as RepositoryItemFilterEdit; }
        }

        public override object EditValue
        {
            get
            {
                return base.EditValue;
            }
            set
            {
                // Any string value is dropped without effect, so the value can only become a
                // non-string object or null.
                if (value is string)
                {
                    return;
                }

                // This compares object references: assigning the same instance again returns
                // quietly, while two separately boxed equal values still count as a change.
                if (EditValue == value)
                    return;

                base.EditValue = value;
                // Null passes both checks above, so clearing a set value also lands here and
                // raises the notifications.
                this.IsModified = true;
                MaskBox.MaskBoxSelectAll();
                OnSelectedObjectChanged();
            }
        }

        public virtual Object SelectedObject
        {
            get { return EditValue; }
            set { EditValue = value; }
        }

        #region Popup

        public FilterLookupForm LookupForm
        {
            get { return (FilterLookupForm)PopupForm; }
        }

        #endregion

        #region SelectedObject notifications

        [Description("Возникает в момент, когда сменяется выбранный объект")]
        [Category("Property Changed")]
        public event EventHandler SelectedObjectChanged;
        protected internal virtual void OnSelectedObjectChanged()
        {
            if (SelectedObjectChanged != null)
                SelectedObjectChanged(this, EventArgs.Empty);
            // The control's handlers run before the repository item's handlers.
            Properties.OnSelectedObjectChanged();
        }

        #endregion

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyData == (Keys.Control | Keys.Delete))
            {
                // Ctrl+Delete clears the selection through the EditValue setter. That raises the
                // change notifications only if a value was set.
                SelectedObject = null;
                e.Handled = true;
            }
            else
                base.OnKeyDown(e);
        }

        protected override void OnMaskBox_ValueChanged(object sender, EventArgs e)
        {
            // Typing opens the popup first so the filtered list is visible. The null check covers
            // the case where no popup form exists.
            if (!IsPopupOpen)
                ShowPopup();
            if (PopupForm != null)
                ((FilterLookupForm)PopupForm).SetFilter(MaskBox.MaskBoxText);
        }

        #region Popup

        protected override PopupBaseForm CreatePopupForm()
        {
            return new FilterLookupForm(this);
        }

        public override void ShowPopup()
        {
            if (PopupForm != null)
            {
                // An existing form is refreshed with the current text before it is shown. A newly
                // created form filters itself in its constructor.
                LookupForm.SetFilter(FilterText);
            }
            base.ShowPopup();
        }

        public override void ClosePopup()
        {
            base.ClosePopup();
            MaskBox.MaskBoxSelectAll();
        }

        /// <summary>
        /// Closing through the interface cancels the popup instead of running the normal close.
        /// </summary>
        void IPopupControl.ClosePopup()
        {
            CancelPopup();
        }

        protected override void OnEditorKeyDown(KeyEventArgs e)
        {
            // While the popup is open, the form takes Up, Down and Enter. Other keys, and Enter
            // with nothing selected, reach the base handler.
            if (IsPopupOpen && LookupForm.ProcessKey(e))
                e.Handled = true;
            else
                base.OnEditorKeyDown(e);
        }

        /// <summary>
        /// Left empty because the form sets SelectedObject itself, and its ResultValue is always
        /// null.
        /// </summary>
        protected override void AcceptPopupValue(object val) { }

        #endregion

        public string FilterText
        {
            get { return MaskBox.MaskBoxText; }
        }

        public void SetMaskBoxReadOnly(bool value)
        {
            MaskBox.ReadOnly = value;
        }
    }
}
