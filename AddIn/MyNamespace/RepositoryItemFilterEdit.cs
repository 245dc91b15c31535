/*
 * Holds the settings of the FilterEdit editor: the list of objects it offers, the display-text
 * hook for those objects, and the selection event the control forwards to. Loading the type
 * registers it in the editor registry under the name FilterEdit, tied to FilterEdit, the popup
 * view info and the button painter. Display text for a value comes from OnGetItemDisplayText,
 * except while the owner's popup is open, when the typed filter text is returned. Construction
 * hides every button, allows null input and sets the NullText that FilterLookupForm treats as a
 * show-all filter.
 */
namespace MyNamespace
{
    using System;
    using System.Collections.Generic;
    using DevExpress.Utils;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors.Registrator;
    using System.Collections;
    using System.ComponentModel;
    using DevExpress.XtraEditors.ViewInfo;
    using DevExpress.XtraEditors.Drawing;

    [UserRepositoryItem("RegisterFilterEdit")]
    public class RepositoryItemFilterEdit : RepositoryItemPopupBase
    {
        public const string FilterEditName = "FilterEdit";

        public RepositoryItemFilterEdit()
        {
            Initialize();
        }

        [DefaultValue(null)]
        [Browsable(false)]
        public IList LookupObjects
        {
            // Only the reference is stored. FilterLookupForm rebuilds its cached texts only when a
            // different list object is assigned here.
            get { return FLookupObjects; }
            set
            {
                FLookupObjects = value;
            }
        }

        #region SelectedObject notifications

        [Category("Property Changed")]
        [Description("Возникает в момент, когда сменяется выбранный объект")]
        public event EventHandler SelectedObjectChanged;
        protected internal virtual void OnSelectedObjectChanged()
        {
            if (SelectedObjectChanged != null)
                SelectedObjectChanged(this, EventArgs.Empty);
        }

        #endregion

        #region GetItemDisplayText notifications

        [Category("Property Changed")]
        [Description("Возникает при отображении текста элемента")]
        public event GetItemDisplayTextEventHandler GetItemDisplayText;
        internal virtual string OnGetItemDisplayText(object item)
        {
            // With no handler, a null item yields null. With a handler, a null item starts out as
            // NullText, and the handler may overwrite either starting text.
            if (GetItemDisplayText == null)
                return item == null ? null : item.ToString();
            GetItemDisplayTextEventArgs args = new GetItemDisplayTextEventArgs(item, item == null ? NullText : item.ToString());
            GetItemDisplayText(this, args);
            return args.DisplayText;
        }

        #endregion

        static RepositoryItemFilterEdit()
        {
            RegisterFilterEdit();
        }

        public override string EditorTypeName
        {
            get { return FilterEditName; }
        }

        private IList FLookupObjects;
        public static void RegisterFilterEdit()
        {
            // Both this type and FilterEdit call this from their static constructors.
            EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo(FilterEditName, typeof(FilterEdit), typeof(RepositoryItemFilterEdit),
                typeof(PopupBaseEditViewInfo), new ButtonEditPainter(), true));
        }

        public new FilterEdit OwnerEdit
        {
            get { return (FilterEdit)base.OwnerEdit; }
        }

        /// <summary>
        /// Always goes through the display-text hook, even when the popup is open; only the
        /// overload that takes a format checks the popup state.
        /// </summary>
        public override string GetDisplayText(object editValue)
        {
            return OnGetItemDisplayText(editValue);
        }

        public override void Assign(RepositoryItem item)
        {
            BeginUpdate();
            try
            {
                // A source of another repository type copies only the base settings. A FilterEdit
                // source also shares its list reference rather than a copy.
                base.Assign(item);
                RepositoryItemFilterEdit source = item as RepositoryItemFilterEdit;
                if (source == null) return;
                FLookupObjects = source.FLookupObjects;
            }
            finally
            {
                EndUpdate();
            }
        }

        public override string GetDisplayText(FormatInfo format, object editValue)
        {
            // While filtering, the box keeps the text being typed instead of showing the selected
            // object's text.
            if (OwnerEdit != null && OwnerEdit.IsPopupOpen)
                return OwnerEdit.FilterText;
            return OnGetItemDisplayText(editValue);
        }

        private object OwnerEditSelectedObject
        {
            get { return OwnerEdit != null ? OwnerEdit.SelectedObject : null; }
        }

        private void Initialize()
        {
            for (int i = 0; i < Buttons.Count; i++)
                Buttons[i].Visible = false;
            AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            BorderStyle = BorderStyles.Default;
            // SetFilter treats this same text as a filter that shows the whole list.
            NullText = "[не задан]";
            TextEditStyle = TextEditStyles.Standard;
        }

        protected override bool CancelPopupInputOnButtonClose
        {
            get { return true; }
        }

        private void EnsureButtons()
        {
            if (Buttons.Count < 1)
            {
                for (int i = Buttons.Count; i < 1; i++)
                    Buttons.Add(new EditorButton());
                Buttons[0].Kind = ButtonPredefines.Close;
                Buttons[0].IsLeft = false;
            }
        }
    }
}
