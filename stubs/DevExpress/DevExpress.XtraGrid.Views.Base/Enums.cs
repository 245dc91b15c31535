// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowFilterPanelMode
    {
        Never
    }

    public enum ShowButtonModeEnum
    {
        ShowForFocusedCell
    }
}
