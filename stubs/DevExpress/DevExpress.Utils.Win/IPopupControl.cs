// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils.Win
{
    /// <summary>A control with a popup window. ClosePopup is called when the focus leaves both the control and its popup.</summary>
    public interface IPopupControl
    {
        void ClosePopup();
    }
}
