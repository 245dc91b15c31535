// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Base
{
    public delegate void CustomColumnDataEventHandler(object sender, CustomColumnDataEventArgs e);

    /// <summary>
    /// Asks for (IsGetData) or hands over (IsSetData) the Value of an unbound column in the row ListSourceRowIndex of the
    /// data source. When asked, Value comes filled with the row's property of the column's FieldName, if it has one.
    /// </summary>
    public class CustomColumnDataEventArgs : EventArgs
    {
        internal CustomColumnDataEventArgs(GridColumn column, int listSourceRowIndex, object value, bool isGetData)
        {
            Column = column;
            ListSourceRowIndex = listSourceRowIndex;
            Value = value;
            IsGetData = isGetData;
        }

        public GridColumn Column { get; }
        public int ListSourceRowIndex { get; }
        public bool IsGetData { get; }
        public object Value { get; set; }

        public bool IsSetData
        {
            get { return !IsGetData; }
        }
    }
}
