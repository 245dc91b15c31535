/*
 * Plain holders for the HTML fragments that a table row reveals when it is expanded.
 */
namespace ObnoDex.Development.Web.Html
{
    public class Details
    {
        public readonly string HeaderHtml;
        public readonly string BodyHtml;

        public Details(string headerHtml, string bodyHtml)
        {
            this.HeaderHtml = headerHtml;
            this.BodyHtml = bodyHtml;
        }
    }
}
