// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils
{
    /// <summary>A three-state switch: Default leaves the choice to the owner (a column's AllowSort follows its view).</summary>
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }

    public enum WordWrap
    {
        Default,
        Wrap
    }
}
