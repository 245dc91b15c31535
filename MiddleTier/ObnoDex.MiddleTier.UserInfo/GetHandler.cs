/*
 * Answers a user-info request by appending a user element to the response, with the current
 * session user's account, context name and caption as attributes.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace ObnoDex.MiddleTier.UserInfo
{
	[ComVisible(false)]
	public class GetHandler : MethodHandler
	{
		public override void HandleRequest()
		{
            XmlElement respUser = CreateResponseElement("user");
            Response.AppendChild(respUser);
            respUser.SetAttribute("account", Session.CurrentUser.Account);
            respUser.SetAttribute("context", Session.CurrentUser.ContextName);
            respUser.SetAttribute("caption", Session.CurrentUser.Caption);
		}
	}
}
