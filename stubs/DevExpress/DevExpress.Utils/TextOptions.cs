// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils
{
    public class TextOptions
    {
        public WordWrap WordWrap { get; set; }
    }
}
