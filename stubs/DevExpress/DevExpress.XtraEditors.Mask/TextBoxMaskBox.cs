// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Mask
{
    /// <summary>The text box inside a TextEdit.</summary>
    public class TextBoxMaskBox : TextBox
    {
        public string MaskBoxText
        {
            get { return Text; }
        }

        public void MaskBoxSelectAll()
        {
            SelectAll();
        }
    }
}
