// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in 002_AddIn.
namespace DevExpress.XtraEditors
{
    public enum NavigatorButtonsTextLocation
    {
        Center
    }
}
