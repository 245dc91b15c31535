// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraEditors.ViewInfo
{
    /// <summary>Named in editor registrations only; the editors here lay themselves out.</summary>
    public class PopupBaseEditViewInfo
    {
    }
}
