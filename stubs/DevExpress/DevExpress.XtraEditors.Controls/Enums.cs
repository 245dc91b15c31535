// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines
    {
        Combo,
        Close
    }

    public enum BorderStyles
    {
        Default,
        NoBorder
    }

    public enum TextEditStyles
    {
        Standard
    }

    [Flags]
    public enum CheckStyles
    {
        Default = 0,
        UserDefined1 = 1,
        UserDefined2 = 2
    }
}
