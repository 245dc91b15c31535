/*
 * Posts XML text over HTTP to the root path of a central server and returns the reply text. The
 * XmlDocument overload sends the request's OuterXml and parses the reply, so a reply that is not
 * well-formed XML throws.
 */
using System.Net;
using System.Text;
using System.Xml;

namespace Sydaza.ObnoDex.Runtime.CentralServer
{
	/// <summary>
	/// Клиент центрального сервера: запрос - XML, отправляемый POST на http://&lt;сервер&gt;/, ответ - XML.
	/// Адрес по умолчанию - localhost:3063.
	/// </summary>
	public class CentralServerClient
	{
		public const string DefaultAddress = "localhost:3063";

		public string Query(string request, string serverAddress)
		{
			using (WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
				// A null or empty address falls back to DefaultAddress. The address is host[:port]
				// without a scheme.
				return client.UploadString("http://" + (string.IsNullOrEmpty(serverAddress) ? DefaultAddress : serverAddress) + "/", request);
			}
		}

		public XmlDocument Query(XmlDocument request, string serverAddress)
		{
			XmlDocument result = new XmlDocument();
			result.LoadXml(Query(request.OuterXml, serverAddress));
			return result;
		}
	}
}
