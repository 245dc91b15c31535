// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils
{
    /// <summary>The look of a repository item; the grid wraps a column's text when Options.UseTextOptions and TextOptions.WordWrap say so.</summary>
    public class AppearanceObject
    {
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();

        internal bool Wraps
        {
            get { return Options.UseTextOptions && TextOptions.WordWrap == WordWrap.Wrap; }
        }
    }
}
