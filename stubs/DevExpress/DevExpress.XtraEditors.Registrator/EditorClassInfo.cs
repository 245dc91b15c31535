// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using DevExpress.XtraEditors.Drawing;

namespace DevExpress.XtraEditors.Registrator
{
    /// <summary>One registered editor: its name (BaseEdit.EditorTypeName), and its repository item class.</summary>
    public class EditorClassInfo
    {
        /// <summary>
        /// This stub keeps only the name and properties type, unlike DevExpress, which keeps every
        /// argument.
        /// </summary>
        public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, ButtonEditPainter painter, bool designTimeVisible)
        {
            Name = name;
            PropertiesType = propertiesType;
        }

        public string Name { get; }
        public Type PropertiesType { get; }
    }
}
