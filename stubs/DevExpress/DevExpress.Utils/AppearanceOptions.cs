// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils
{
    public class AppearanceOptions
    {
        public bool UseTextOptions { get; set; }
    }
}
