/*
 * Creates sessions bound to this application and asks the central server for its application ids.
 */
using System;
using System.Xml;
using Sydaza.ObnoDex.Runtime.CentralServer;

namespace Sydaza.ObnoDex.Runtime
{
	public partial class DataApplication
	{
		/// <summary>Сессия от имени пользователя ОС.</summary>
		public DataSession CreateSession()
		{
			// The OS user name serves as the account.
			return CreateSession(Environment.UserName);
		}

		public DataSession CreateSession(string userAccount)
		{
			return new DataSession(this, userAccount);
		}

		/// <summary>Id приложений центрального сервера: запрос QueryAppIds, ответ AppIds/App[@ID].</summary>
		public static string[] GetAppIds(string server)
		{
			XmlDocument response = new XmlDocument();
			response.LoadXml(new CentralServerClient().Query("<QueryAppIds/>", server));
			// Only App elements directly under the response root are read, and an App without an
			// ID attribute yields an empty string.
			XmlNodeList apps = response.DocumentElement.SelectNodes("App");
			string[] result = new string[apps.Count];
			for (int i = 0; i < apps.Count; i++)
				result[i] = ((XmlElement)apps[i]).GetAttribute("ID");
			return result;
		}
	}
}
