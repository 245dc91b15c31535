// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.ViewInfo;

namespace DevExpress.XtraEditors.Registrator
{
    /// <summary>
    /// The editor registry. An editor gets its Properties from here: the repository item class registered under its
    /// EditorTypeName. A later registration of a name wins over an earlier one.
    /// </summary>
    public class EditorRegistrationInfo
    {
        public static readonly EditorRegistrationInfo Default = new EditorRegistrationInfo();

        private EditorRegistrationInfo()
        {
            Register(typeof(TextEdit), typeof(RepositoryItemTextEdit));
            Register(typeof(PopupBaseEdit), typeof(RepositoryItemPopupBase));
            Register(typeof(ComboBoxEdit), typeof(RepositoryItemComboBox));
            Register(typeof(CheckEdit), typeof(RepositoryItemCheckEdit));
        }

        public List<EditorClassInfo> Editors { get; } = new List<EditorClassInfo>();

        private void Register(Type editorType, Type propertiesType)
        {
            Editors.Add(new EditorClassInfo(editorType.Name, editorType, propertiesType, typeof(PopupBaseEditViewInfo), new ButtonEditPainter(), true));
        }

        internal RepositoryItem CreateRepositoryItem(string editorName)
        {
            EditorClassInfo info = Editors.FindLast(i => i.Name == editorName);
            if (info == null)
                throw new InvalidOperationException("Редактор " + editorName + " не зарегистрирован");
            return (RepositoryItem)Activator.CreateInstance(info.PropertiesType);
        }
    }
}
