/*
 * Carries one middle-tier request from parsing to logging. Prepare records the caller's details,
 * creates the data application, picks the handler for the request's root element and creates the
 * response root. Handle then runs that handler inside a new session and commits it.
 * CreateRequestLogEntry builds an XML log record from the request, the response and whatever
 * exception is stored in the public Error field. Prepare has to run before Handle, because Handle
 * relies on Application and Handler.
 */
using System;
using System.Text;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using System.Runtime.Remoting.Messaging;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier
{
  public class DispatchContext
  {
    public XmlDocument Request;
    public XmlDocument Response = new XmlDocument();
    private string FResponseOutputText = null;
    /// <summary>
    /// Text set through SetResponseOutput takes precedence; otherwise the response document is
    /// serialized anew on every read.
    /// </summary>
    public string ResponseOutput { get { return FResponseOutputText ?? Response.OuterXml; } }
    public void SetResponseOutput(string text)
    {
      FResponseOutputText = text;
    }
    public MethodHandler Handler;
    public DataApplication Application;
    public string ApplicationUrl;
    public string UserAccount;
    public string UserIpAddress;
    public Exception Error;
    public DateTime StartTime;

    public void Prepare(string dataApplicationId, string applicationUrl, XmlDocument requestDoc, string userAccount, string userIpAddress, MethodHandlerInfo[] handlers)
    {
      StartTime = DateTime.Now;
      UserAccount = userAccount;
      UserIpAddress = userIpAddress;
      ApplicationUrl = applicationUrl;

      Application = new DataApplication(dataApplicationId, null);
      Request = requestDoc;
      if (Request.DocumentElement == null)
      {
        throw new ObnoDexException("Отсутствует корневой элемент.");
      }
      string rootElementName = Request.DocumentElement.Name;
      // находим обработчик запроса
      for (int ii = 0; ii < handlers.Length; ii++)
      {
        var info = handlers[ii];
        // Handlers are checked in array order and the first match wins, so a "*" entry placed
        // before specific entries shadows them.
        if (info.RequestElementName == "*"
          || info.RequestElementName == rootElementName)
        {
          Handler = (MethodHandler)Activator.CreateInstance(info.HandlerType);
          // The response root name comes from the matched handler info, so it can differ from the
          // request root name.
          Response.AppendChild(Response.CreateElement(info.ResponseElementName));
          break;
        }
      }
      if (Handler == null)
      {
        throw new ObnoDexException(string.Format("Ошибка обработки запроса: неизвестный тип запроса \"{0}\".",
          rootElementName));
      }
    }

    public void Handle()
    {
      // Commit runs only if HandleRequest returns normally; an exception skips it, and the using
      // block still disposes the session.
      using (var session = Application.CreateSession(UserAccount))
      {
        session.IgnoreErrorsInObjectViewVirtualProperties = true;
        Handler.Init(this, session);
        Handler.HandleRequest();
        session.Commit();
      }
    }

    public XmlDocument CreateRequestLogEntry(DateTime logTime)
    {
      var result = new XmlDocument();
      var root = result.CreateElement("ObnoDexMiddleTierLogEntry");
      result.AppendChild(root);
      root.SetAttribute("StartTime", XmlConvert.ToString(StartTime, XmlDateTimeSerializationMode.Local));
      // TimeElapsed is logTime minus StartTime as an XML duration; for example, 1.5 seconds
      // becomes "PT1.5S".
      root.SetAttribute("TimeElapsed", XmlConvert.ToString(logTime.Subtract(StartTime)));
      root.SetAttribute("UserAccount", UserAccount);
      root.SetAttribute("UserIpAddress", UserIpAddress);

      var requestElement = result.CreateElement("Request");
      root.AppendChild(requestElement);
      // Request can be null if Prepare failed before assigning it, and the Request element is then
      // written empty. The Response element is added only when a response root exists.
      if (Request != null && Request.DocumentElement != null)
      {
        requestElement.AppendChild(result.ImportNode(Request.DocumentElement, true));
      }
      if (Response != null && Response.DocumentElement != null)
      {
        var respElement = result.CreateElement("Response");
        root.AppendChild(respElement);
        respElement.AppendChild(result.ImportNode(Response.DocumentElement, true));
      }
      if (Error != null)
      {
        var errorElement = result.CreateElement("Error");
        root.AppendChild(errorElement);

        // Joins the messages of the whole InnerException chain, outermost first; for example, an
        // outer "A" wrapping "B" gives "A --> B".
        var messages = CollectMessagesFromExceptionChain(Error);
        var messageElement = result.CreateElement("Message");
        errorElement.AppendChild(messageElement);
        messageElement.InnerText = messages;
        
        var detailsElement = result.CreateElement("Details");
        errorElement.AppendChild(detailsElement);
        // Exception.ToString includes the type, message, stack trace and inner exceptions.
        detailsElement.InnerText = Error.ToString();

        var detailsHtmlElement = result.CreateElement("DetailsHtml");
        errorElement.AppendChild(detailsHtmlElement);
        var detailsForHtml = new StringBuilder();
        detailsForHtml.Append(@"<br><b>Подробности:</b><br>");
        // Collects the prepared HTML of every ObnoDexException in the chain, then adds the
        // HTML-encoded ToString text. Because it is stored as InnerText, the markup itself is
        // escaped in the log XML.
        CollectDetailsHtmlFromExceptionChain(detailsForHtml, Error);
        detailsForHtml.Append(@"<br><b>Стек вызовов:</b><br>");
        detailsForHtml.Append(HtmlFormatter.EncodeHtml(Error.ToString()));
        detailsHtmlElement.InnerText = detailsForHtml.ToString();
      }
      return result;
    }

    private static string CollectMessagesFromExceptionChain(Exception error)
    {
      return error.InnerException != null ? (error.Message + @" --> " + CollectMessagesFromExceptionChain(error.InnerException)) : error.Message;
    }

    private static void CollectDetailsHtmlFromExceptionChain(StringBuilder html, Exception error)
    {
      // Other exception types add nothing of their own, but the walk still continues into their
      // inner exceptions.
      if (error is ObnoDexException)
      {
        var obnoDexException = (ObnoDexException)error;
        if (!string.IsNullOrEmpty(obnoDexException.DetailsHtml))
        {
          html.Append(obnoDexException.DetailsHtml);
        }
      }

      if (error.InnerException != null)
      {
        CollectDetailsHtmlFromExceptionChain(html, error.InnerException);
      }
    }
  }
}
