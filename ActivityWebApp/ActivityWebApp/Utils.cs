/*
 * Helpers that append raw markup as a LiteralControl to a control's children and return it. The
 * WriteLnText overloads add a "<br>" line break after the text.
 */
using System.Web.UI;

namespace ActivityWebApp
{
    public class Utils
    {
        public static LiteralControl WriteText(Control control, string text)
        {
            LiteralControl res = new LiteralControl(text);
            control.Controls.Add(res);
            return res;
        }

        public static LiteralControl WriteLnText(Control control, string text)
        {
            return Utils.WriteText(control, text + "<br>");
        }

        public static LiteralControl WriteLnText(Control control)
        {
            return Utils.WriteLnText(control, "");
        }
    }
}
