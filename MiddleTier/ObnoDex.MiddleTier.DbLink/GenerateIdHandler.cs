/*
 * Asks the session for the number of ids given by the optional "count" attribute, where a missing
 * or empty attribute means one. It returns them as the response text, joined by commas with no
 * trailing comma.
 */
using System.Text;

namespace ObnoDex.MiddleTier.DbLink
{
  [System.Runtime.InteropServices.ComVisible(false)]
  public class GenerateIdHandler : MethodHandler
  {
    public override void HandleRequest()
    {
      string countAttr = GetRequestAttribute("count", null);
      int count = string.IsNullOrEmpty(countAttr) ? 1 : int.Parse(countAttr);
      StringBuilder results = new StringBuilder();
      foreach (var dbId in Session.GenerateIds(count))
      {
        if (results.Length > 0) results.Append(',');
        results.Append(dbId.ToString());
      }
      Response.InnerText = results.ToString();
    }
  }
}
