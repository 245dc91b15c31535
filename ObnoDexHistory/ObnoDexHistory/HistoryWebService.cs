/*
 * Exposes three web methods that run against the current session: one returns the configured
 * history info links of an object as XML, one archives an object's present state, and one points
 * an existing history info link at another class and id. The two writing methods commit the
 * session before returning an "ok" document, so each call's changes are saved on its own. The
 * class and object arrive as a class name and a string id, which are resolved through the
 * application metadata or the session.
 */
using System.Xml;
using ObnoDexHistory;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Web;
using Sydaza.Utils;

namespace ObnoDexHistory
{ 
  [System.Web.Services.WebServiceAttribute(Namespace = "http://sydaza.ru/obnodex/")]
  public class HistoryWebService : WebService
  {
    private System.ComponentModel.IContainer components = null;

    public HistoryWebService() { InitializeComponent(); }    
    private void InitializeComponent() { }

    #region Dispose

    protected override void Dispose(bool disposing)
    {
      if (disposing == true & components != null)
        components.Dispose();

      base.Dispose(disposing);
    }

    #endregion

    #region НАСТРАИВАЕМЫЕ ИСТОРИЧЕСКИЕ СВЯЗИ

    [System.Web.Services.WebMethod]
    public XmlDocument List(string className, string objectID)
    {
      // Need is given the class name as received; the object id string is turned into a DataId and
      // passed on together with the session.
      MetadataClass aClass = Session.Application.Metadata.Classes.Need(className);
      var id = new DataId(objectID);
      return HistoryUtils.GetInfoLinksXml(Session, aClass, id);
    }

    #endregion

    #region НОВАЯ ВЕРСИЯ OBJECT_PUT

    [System.Web.Services.WebMethod]
    public XmlDocument NewArcCopy(string className, string objectID)
    {
      DataObject actual = Session[className][new DataId(objectID)];
      // The archive time is the server's local clock at the moment of the call, and the commit
      // follows so the new archive rows are stored in the same request.
      HistoryUtils.PutObjectToArchive(actual, System.DateTime.Now);
      Session.Commit();
      return XmlUtils.CreateDocument("ok");
    }


    #endregion

    #region Модификация атрибутов элементов истории

    [System.Web.Services.WebMethod]
    public XmlDocument SetInfoLink(string infoLinkID, string infoClass, string infoID)
    {
      // The link is looked up by id in the HistoryInfoLink storage, and both fields are written as
      // given before a single commit.
      DataObject infoLink = Session["HistoryInfoLink"][new DataId(infoLinkID)];
      infoLink["InfoClass"].UntypedValue = infoClass;
      infoLink["InfoID"].UntypedValue = infoID;
      Session.Commit();
      return XmlUtils.CreateDocument("ok");
    }

    #endregion
  }
}
