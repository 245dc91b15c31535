/*
 * Hands out numeric ids that tie expander cells to their hidden rows.
 */
namespace ObnoDex.Development.Web
{
    public interface IHtmlBuilderContext
    {
        int GenerateDetailsId();
    }
}
