/*
 * Reads one user element's account, caption and context attributes once, at construction.
 */
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Пользователь приложения: элемент user[@account @caption @context] файла Meta/users.xml.</summary>
	public class ApplicationUser
	{
		internal ApplicationUser(XmlNode node)
		{
			Account = XmlUtils.GetAttr(node, "account");
			Caption = XmlUtils.GetAttr(node, "caption");
			ContextName = XmlUtils.GetAttr(node, "context");
		}

		public string Account { get; }
		public string Caption { get; }
		public string ContextName { get; }
	}
}
