// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraEditors
{
    public enum NavigatorButtonsTextLocation
    {
        Center
    }
}
