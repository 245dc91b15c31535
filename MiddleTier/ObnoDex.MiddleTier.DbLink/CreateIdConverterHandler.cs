/*
 * Reads each "group" child of the request into an IdGroupList of global-id strings and integer
 * local-ids. It passes the list to the session's GetIdConverter, then writes the session's current
 * groups back into the response.
 */
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.DbLink
{
  [ComVisible(false)]
  public class CreateIdConverterHandler : MethodHandler
  {
    public override void HandleRequest()
    {
      var idGroups = new Sydaza.ObnoDex.Runtime.IdGroupList();
      foreach (System.Xml.XmlElement groupElement in Request.SelectNodes("group"))
      {
        idGroups.Add(new Sydaza.ObnoDex.Runtime.IdGroup(
          groupElement.GetAttribute("global-id"),
          int.Parse(groupElement.GetAttribute("local-id"))));
      }
      Session.GetIdConverter(idGroups);
      GetIdGroupsHandler.SaveIdGroupsToXml(Session.GetIdGroups(), Response);
    }
  }
}
