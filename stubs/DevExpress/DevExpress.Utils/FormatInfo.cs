// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
namespace DevExpress.Utils
{
    /// <summary>The display format handed to RepositoryItem.GetDisplayText; the editors here pass none (null).</summary>
    public class FormatInfo
    {
    }
}
