/*
 * Writes an IdGroupList as "group" child elements of a parent, each with global-id and local-id
 * attributes, in list order. The handler applies it to the session's groups, and
 * CreateIdConverterHandler reuses the same static method for its reply.
 */
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.DbLink
{
  [ComVisible(false)]
  public class GetIdGroupsHandler : MethodHandler
  {
    public static void SaveIdGroupsToXml(Sydaza.ObnoDex.Runtime.IdGroupList idGroups, System.Xml.XmlElement parentElement)
    {
      for (int ii = 0; ii < idGroups.Count; ii++)
      {
        var idGroup = idGroups[ii];
        var groupElement = parentElement.OwnerDocument.CreateElement("group");
        parentElement.AppendChild(groupElement);
        groupElement.SetAttribute("global-id", idGroup.GlobalId);
        groupElement.SetAttribute("local-id", idGroup.LocalId.ToString());
      }
    }

    public override void HandleRequest()
    {
      SaveIdGroupsToXml(Session.GetIdGroups(), Response);
    }
  }
}
