/*
 * Answers a metadata request in one of three forms: a single class named by the "class" attribute,
 * the first node matched by the "pattern" XPath, or the whole metadata document. In each form the
 * nodes are imported into the response. PrepareClientMetadata then strips driver and connection
 * details, login, password, the text of object views and SQL select templates, and input events
 * that run on the server. When the pattern is empty or matches nothing, the handler falls through
 * to returning the full document.
 */
using System.Data.SqlClient;
using System.Resources;
using System.Runtime.InteropServices;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using Sydaza;
using ObnoDex.MiddleTier.ObjectData;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using ObnoDex.MiddleTier.ObjectInfo;
using Scripting;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace ObnoDex.MiddleTier.Metadata
{
	/// <summary>
	/// <para>Обработчик, возвращающий ИСУБД метаданные или фрагмент метаданных.</para>
	/// <para>Аттрибуты запроса:</para>
	/// <para><c>class</c> - наименование класса, который необходимо вернуть</para>
	/// <para><c>pattern</c> - шаблон выражения XPath для выбора фрагмента метаданных</para>
	/// </summary>
	[ComVisible(false)]
	public class MetadataHandler : MethodHandler
	{
		/// <summary>
		/// Удаляет узлы, удовлетворяющие заданому xpath-выражению
		/// </summary>
		/// <param name="xPath">Выражение, для выбора удаляемых узлов</param>
		private void RemoveNodes(string xPath)
		{
			RemoveNodes(Response.OwnerDocument.DocumentElement, xPath);
		}

		/// <summary>
		/// The XPath is relative to root, so a plain name such as "driver" only reaches direct
		/// children of the root element.
		/// </summary>
		private static void RemoveNodes(XmlNode root, string xPath)
		{
			foreach (XmlNode node in root.SelectNodes(xPath))
				node.ParentNode.RemoveChild(node);
		}

		private void PrepareClientMetadata()
		{
			PrepareClientMetadata(Response.OwnerDocument.DocumentElement);
		}

		private static void PrepareClientMetadata(XmlNode root)
		{
			RemoveNodes(root, "driver");
			RemoveNodes(root, "connection-string");
			RemoveNodes(root, "login");
			RemoveNodes(root, "password");
			// Only the text children are removed, so object-view and sql-select-template elements
			// still reach the client with their attributes but empty.
			RemoveNodes(root, "class/object-view/text()");
			RemoveNodes(root, "class/sql-select-template/text()");
			RemoveNodes(root, "class/input-event[@run-at='server']");
		}

		public override void HandleRequest()
		{
			string className = GetRequestAttribute("class", null);

			if (!string.IsNullOrEmpty(className)) //получение конкретного класса
			{
				// An unknown class name produces an empty response rather than an error.
				MetadataClass metaClass = Session.Application.Metadata.Classes.Find(className);
				if (metaClass != null)
				{
					Response.AppendChild(
								Response.OwnerDocument.ImportNode(
										metaClass.SourceNode
										, true));
					PrepareClientMetadata();
				}
			}
			else
			{
				string xPath = GetRequestAttribute("pattern", null);

				if (!string.IsNullOrEmpty(xPath)) //поиск по xpath-выражению
				{
					// The pattern runs over a stripped copy of the whole document, so it cannot
					// select the nodes that PrepareClientMetadata removes.
					XmlDocument clientMetadata = new XmlDocument();
					clientMetadata.AppendChild(
								clientMetadata.ImportNode(
										Session.Application.Metadata.SourceNode.OwnerDocument.DocumentElement
										, true));
					PrepareClientMetadata(clientMetadata.DocumentElement);
					XmlNode resultNode = clientMetadata.DocumentElement.SelectSingleNode(xPath);
					if (resultNode != null)
					{
						Response.AppendChild(
									Response.OwnerDocument.ImportNode(
											resultNode
											, true));
						PrepareClientMetadata();
						return;
					}
				}

				//метод загрузки описания метаданных
				XmlElement metadataElement = (XmlElement)Session.Application.Metadata.SourceNode;

				//устанавливаем аттрибуты документа метаданных
				foreach (XmlAttribute attribute in metadataElement.Attributes)
					Response.SetAttribute(attribute.Name, attribute.Value);

				//дублируем в результат узлы метаданных
				foreach (XmlNode node in Session.Application.Metadata.SourceNode.OwnerDocument.DocumentElement)
				{
					XmlNode metaContent = Response.OwnerDocument.ImportNode(node, true);
					Response.AppendChild(metaContent);
				}
				PrepareClientMetadata();
				// The skin attribute is set only on the full-document answer, not on single-class
				// or pattern results.
				Response.SetAttribute("xml-builder-skin", "obnodex");
			}
		}
	}
}
