// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Data
{
    /// <summary>Bound columns read the row's public property named FieldName; the others go through CustomUnboundColumnData.</summary>
    public enum UnboundColumnType
    {
        Bound,
        Integer,
        String,
        Boolean
    }
}
