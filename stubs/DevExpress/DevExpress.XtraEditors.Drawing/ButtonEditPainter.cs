// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraEditors.Drawing
{
    /// <summary>Named in editor registrations only; the editors here are drawn by their WinForms controls.</summary>
    public class ButtonEditPainter
    {
    }
}
