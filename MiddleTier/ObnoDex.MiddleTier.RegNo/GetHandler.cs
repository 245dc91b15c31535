/*
 * Returns a newly generated registration number from the session as the response text.
 */
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.RegNo
{
  [ComVisible(false)]
  public class GetHandler : MethodHandler
  {
    public override void HandleRequest()
    {
      Response.InnerText = Session.GenerateRegNo();
    }
  }
}
