/*
 * Holds one table cell's HTML, which is written into the row as it is.
 */
namespace ObnoDex.Development.Web
{
    public class Cell
    {
        public readonly string Html;

        public Cell(string html)
        {
            this.Html = html;
        }
    }
}
