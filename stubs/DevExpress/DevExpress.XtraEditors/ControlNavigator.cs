// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.XtraEditors
{
    /// <summary>The grid's embedded record navigator. It is not shown (as in the grid by default); it holds its settings.</summary>
    public class ControlNavigator
    {
        public NavigatorButtonsTextLocation TextLocation { get; set; }
    }
}
