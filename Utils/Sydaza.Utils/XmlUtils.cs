using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace Sydaza.Utils
{
	/// <summary>
	/// Вспомогательные функции для работы с XML
	/// </summary>
	public class XmlUtils
	{
		#region Static fields/properties

		/// <summary>
		/// Сигнатура двоичного XML
		/// </summary>
		public const string BinXmlSignature = "< binary-xml >";

		#endregion Static fields/properties

		#region Static methods

		#region Создание документа

		/// <summary>
		/// Создать XmlDocument
		/// </summary>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument CreateDocument()
		{
			return CreateDocument(null);
		}

		/// <summary>
		/// Создать XmlDocument с заданным корневым элементом
		/// </summary>
		/// <param name="rootName">Название корневого элемента</param>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument CreateDocument(string rootName)
		{
			// A null or empty rootName leaves the document without a root element, so
			// DocumentElement stays null until one is appended.
			XmlDocument XmlDoc = new XmlDocument();

			// Добавить корневой элемент
			if (!string.IsNullOrEmpty(rootName))
				XmlDoc.AppendChild(XmlDoc.CreateElement(rootName));

			return XmlDoc;
		}

		#endregion Создание документа

		#region Загрузка документа

		/// <summary>
		/// Создать XmlDocument и загрузить в него XML из строки
		/// </summary>
		/// <param name="xml">Строка с XML</param>
		/// <returns></returns>
		public static XmlDocument LoadDocumentFromXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		/// <summary>
		/// Загрузить XmlDocument из файла
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument LoadDocument(string fileName)
		{
			XmlDocument XmlDoc = new XmlDocument();
			// The reader follows a byte order mark and otherwise decodes as UTF-8. The encoding
			// named in the XML declaration is not used, because XmlDocument receives text that is
			// already decoded.
			using (StreamReader SR = new StreamReader(fileName, true))
			{
				XmlDoc.Load(SR);
			}
			return XmlDoc;
		}

		/// <summary>
		/// Загрузить XmlDocument из файла
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <param name="fileEncoding">Файловая кодировка</param>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument LoadDocument(string fileName, Encoding fileEncoding)
		{
			XmlDocument XmlDoc = new XmlDocument();
			// A byte order mark in the file takes precedence over fileEncoding.
			using (StreamReader SR = new StreamReader(fileName, fileEncoding, true))
			{
				XmlDoc.Load(SR);
			}
			return XmlDoc;
		}

		/// <summary>
		/// Загрузить XmlDocument из ресурса библиотеки
		/// </summary>
		/// <param name="resourceName">Имя ресурса, например, "Sydaza.Xml.Catalogue.xml"</param>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument LoadDocument(Assembly resourceAssembly, string resourceName, Encoding encoding)
		{
			XmlDocument XmlDoc = new XmlDocument();
			// GetManifestResourceStream returns null for an unknown name, and the StreamReader
			// constructor then throws ArgumentNullException. Resource names are case-sensitive.
			Stream resourceStream = resourceAssembly.GetManifestResourceStream(resourceName);
			
			// Disposing the reader also closes the resource stream. Without an encoding, the
			// reader detects a byte order mark or falls back to UTF-8.
			using (StreamReader sr = encoding != null ? new StreamReader(resourceStream, encoding, true) : new StreamReader(resourceStream, true))
				XmlDoc.Load(sr);

			return XmlDoc;
		}

		/// <summary>
		/// Загрузить XmlDocument из ресурса библиотеки
		/// </summary>
		/// <param name="resourceName">Имя ресурса, например, "Sydaza.Xml.Catalogue.xml"</param>
		/// <returns>Объект XmlDocument</returns>
		public static XmlDocument LoadDocument(Assembly resourceAssembly, string resourceName)
		{
			return LoadDocument(resourceAssembly, resourceName, null);
		}

		#endregion Загрузка документа

		#region Атрибуты узлов

		/// <summary>
		/// Проверить наличие атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>true, если атрибут есть</returns>
		public static bool ContainsAttr(XmlNode node, string attrName)
		{
			// node must be an element, because Attributes is null for other node kinds such as
			// text or the document itself.
			return node.Attributes.GetNamedItem(attrName) != null;
		}

		/// <summary>
		/// Получить значение обязательного атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута</returns>
		public static string NeedAttr(XmlNode node, string attrName)
		{
			XmlNode ValueNode = node.Attributes.GetNamedItem(attrName);
			// Only a missing attribute throws; an attribute with an empty value returns "".
			if (ValueNode == null)
				throw new Exception("Не задан атрибут \"" + attrName + "\".");

			return ValueNode.Value;
		}
		
		/// <summary>
		/// Получить значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута, пустая строка - если атрибут не задан</returns>
		public static string GetAttr(XmlNode node, string attrName)
		{
			return GetAttr(node, attrName, "");
		}

		/// <summary>
		/// Получить значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Значение атрибута, значение по умолчанию - если атрибут не задан</returns>
		public static string GetAttr(XmlNode node, string attrName, string defaultValue)
		{
			XmlNode valueNode = node.Attributes.GetNamedItem(attrName);
			return valueNode == null ? defaultValue : valueNode.Value;
		}

		/// <summary>
		/// Получить логическое значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Логическое значение атрибута, 
		/// значение по умолчанию - если атрибут не задан</returns>
		public static bool GetBoolAttr(XmlNode node, string attrName, bool defaultValue)
		{
			XmlNode valueNode = node.Attributes.GetNamedItem(attrName);
			if (valueNode == null || StrUtils.IsNullOrEmpty(valueNode.Value))
				return defaultValue;

			// Only lowercase "true" and "false", or "1" and "0", are accepted, so "True" throws.
			// NeedBoolAttr accepts a different set.
			switch (valueNode.Value)
			{
				case "true": case "1": return true;
				case "false": case "0": return false;
			}

			throw new Exception("Неверное значение логического атрибута " + attrName + "=\"" + valueNode.Value + "\".");
		}

		/// <summary>
		/// Получить логическое значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Логическое значение атрибута, false - если атрибут не задан</returns>
		public static bool GetBoolAttr(XmlNode node, string attrName)
		{
			return GetBoolAttr(node, attrName, false);
		}


		/// <summary>
		/// Получить целочисленный значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Целочисленное значение атрибута, 
		/// значение по умолчанию - если атрибут не задан</returns>
		public static int GetIntAttr(XmlNode node, string attrName, int defaultValue)
		{
			XmlNode valueNode = node.Attributes.GetNamedItem(attrName);
			// The default is used only when the attribute is missing. An empty or non-numeric
			// value throws from int.Parse, which follows the current culture.
			return valueNode == null ? defaultValue : int.Parse(valueNode.Value);
		}

		
		/// <summary>
		/// Получить целочисленный значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Целочисленное значение атрибута, 0 - если атрибут не задан</returns>
		public static int GetIntAttr(XmlNode node, string attrName)
		{
			return GetIntAttr(node, attrName, 0);
		}

		/// <summary>
		/// Получить перечислимое значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="values">Коллекция возможных значений атрибута</param>
		/// <param name="defIndex">Значение по умолчанию</param>
		/// <returns>Индекс перечислимого значения атрибута в массиве <c>values</c>, 
		/// <c>defIndex</c> - если атрибут <c>attrName</c> отсутствует</returns>
		public static int GetEnumAttr(XmlNode node, string attrName, string[] values, int defIndex)
		{
			XmlNode attrNode = node.Attributes.GetNamedItem(attrName);
			if (attrNode == null)
				return defIndex;

			string value = attrNode.Value;
			// The comparison is ordinal and case-sensitive, and with duplicates in values the
			// first index wins. defIndex is returned as given, even if it lies outside values.
			for (int i = 0; i < values.Length; i++)
				if (value.Equals(values[i]))
					return i;

			// The error lists every allowed value on its own line.
			StringBuilder values_str = new StringBuilder();
			foreach (string val in values)
			{
				if (values_str.Length > 0) values_str.Append("\n");
				values_str.Append(val);
			}
			throw new Exception(String.Format(
				"Неверное значение атрибута \"{0}\" элемента \"{1}\".\nДопустимые значения:\n{2}",
				attrName, node.Name, values_str));
		}

		/// <summary>
		/// Получить перечислимое значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="values">Коллекция возможных значений атрибута</param>
		/// <returns>Индекс перечислимого значения атрибута в массиве <c>values</c>, 
		/// 0 - если атрибут <c>attrName</c> отсутствует</returns>
		public static int GetEnumAttr(XmlNode node, string attrName, string[] values)
		{
			return GetEnumAttr(node, attrName, values, 0);
		}

		/// <summary>
		/// Установить значение атрибута
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <param name="attrName">Имя атрибута (свойства)</param>
		/// <param name="attrValue">Значение атрибута</param>
		public static void SetAttr(XmlNode node, string attrName, string attrValue)
		{
			// An existing attribute is updated in place and keeps its position. A new one is
			// created through OwnerDocument and added last.
			XmlNode attrNode = node.Attributes.GetNamedItem(attrName);
			if (attrNode == null)
			{
				attrNode = node.OwnerDocument.CreateAttribute(attrName);
				node.Attributes.SetNamedItem(attrNode);
			}
			attrNode.Value = attrValue;
		}

		#endregion Атрибуты узлов

		#region Создание элементов

		/// <summary>
		/// Добавить узел XML
		/// </summary>
		/// <param name="node">Родительский узел</param>
		/// <param name="name">Имя создаваемого узла</param>
		/// <returns>Созданный узел</returns>
		public static XmlElement AppendElement(XmlNode node, string name)
		{
			XmlElement newNode = node.OwnerDocument.CreateElement(name);
			node.AppendChild(newNode);
			return newNode;
		}


		/// <summary>
		/// Добавить узел XML
		/// </summary>
		/// <param name="node">Родительский узел</param>
		/// <param name="name">Имя создаваемого узла</param>
		/// <param name="text">Заполняемый текст</param>
		/// <returns></returns>
		public static XmlElement AppendElement(XmlNode node, string name, string text)
		{
			XmlElement newNode = node.OwnerDocument.CreateElement(name);
			node.AppendChild(newNode);
			// InnerText replaces any content with a single text node, so markup in text is stored
			// as characters, not as elements.
			newNode.InnerText = text;
			return newNode;
		}

		/// <summary>
		/// Узнать является ли узел текстовым либо узлом CDATA или содержит одни пробелы
		/// </summary>
		/// <param name="node">Определяемый узел</param>
		private static bool IsTextNode(XmlNode node)
		{
			// Comments, elements, processing instructions and significant whitespace do not count
			// as text.
			return node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA
				   || node.NodeType == XmlNodeType.Whitespace;
		}


		/// <summary>
		/// Получить текст элемента XML, не учитывая текст в дочерних подэлементах, в отличии
		/// от <code>XmlNode.InnerText</code>, который включает также текст подэлементов.
		/// </summary>
		/// <param name="node">Узел XML</param>
		/// <returns>Текст элемента</returns>
		public static string GetOwnText(XmlNode node)
		{
			// Only direct text children, in document order: for <a>x<b>y</b>z</a> the result is
			// "xz".
			StringBuilder text = new StringBuilder();

			foreach (XmlNode child in node.ChildNodes)
			{
				if (IsTextNode(child))
					text.Append(child.InnerText);
			}

			return text.ToString();
		}

		/// <summary>
		/// Заменить текст в элементе, удалив из него текст из элементов-типа CDATA и Text
		/// </summary>
		/// <param name="node">Узел</param>
		/// <param name="text">Текст</param>
		/// <param name="asCdata">Добавлять как секцию CDATA</param>
		public static void ReplaceOwnText(XmlNode node, string text, bool asCdata)
		{
			// Удаление всех текстовых вставок
			List<XmlNode> textNodes = new List<XmlNode>();
			// Nodes are collected first and removed afterwards, because removing them while
			// iterating the live ChildNodes list would skip siblings.
			foreach (XmlNode child in node.ChildNodes)
			{
				if (IsTextNode(child))
					textNodes.Add(child);
			}
			// The new text goes after all remaining children: <a>x<b/>z</a> becomes
			// <a><b/>new</a>.
			foreach (XmlNode child in textNodes)
				node.RemoveChild(child);

			// добавление новых узлов
			node.AppendChild(asCdata ? node.OwnerDocument.CreateCDataSection(text) : node.OwnerDocument.CreateTextNode(text));
		}

		/// <summary>
		/// Заменить текст в элементе, удалив из него текст из элементов-типа CDATA и Text
		/// </summary>
		/// <param name="node">Узел</param>
		/// <param name="text">Текст</param>
		public static void ReplaceOwnText(XmlNode node, string text)
		{
			ReplaceOwnText(node, text, false);
		}




		/// <summary>
		/// Получить текст дочернего элемента
		/// </summary>
		/// <param name="node">Родительский узел XML</param>
		/// <param name="name">Имя дочернего узла</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns>Значение дочернего узла</returns>
		public static string GetChildText(XmlNode node, string name, string defaultValue)
		{
			// name is an XPath expression evaluated from node, and the first match is used. Its
			// InnerText includes the text of nested elements.
			XmlNode childNode = node.SelectSingleNode(name);
			return childNode == null ? defaultValue : childNode.InnerText;
		}

		/// <summary>
		/// Получить текст дочернего элемента
		/// </summary>
		/// <param name="node">Родительский узел XML</param>
		/// <param name="name">Имя дочернего узла</param>
		/// <returns>Значение дочернего узла</returns>
		public static string GetChildText(XmlNode node, string name)
		{
			return GetChildText(node, name, "");
		}

		/// <summary>
		/// Установить текст дочернего элемента
		/// </summary>
		/// <param name="node">Родительский узел XML</param>
		/// <param name="name">Имя дочернего узла</param>
		/// <param name="nodeValue">Устанавливаемое значение</param>
		public static void SetChildText(XmlNode node, string name, string nodeValue)
		{
			// The same string serves as the XPath and, when nothing matches, as the new element's
			// name. It must therefore be a plain element name for the create path.
			XmlNode childNode = node.SelectSingleNode(name) ?? AppendElement(node, name);
			childNode.InnerText = nodeValue;
		}

		/// <summary>
		/// Слить два XML узла, <c>src</c> в <c>dst</c> с заданным по умолчанию
		/// атрибутом слияния <c>name</c>. Во время слияния производится
		/// добавление новых узлов но не производится перезапись уже
		/// существующих узлов.
		/// </summary>
		/// <param name="src">Обновленный узел XML</param>
		/// <param name="dst">Исходный узел, куда добавляются обновления</param>
		public static void MergeNodes(XmlNode src, XmlNode dst)
		{
			// "name" is lowercase, so an attribute called Name is not used for matching.
			MergeNodes(src, dst, "name");
		}

		/// <summary>
		/// Слить два XML узла, <c>src</c> в <c>dst</c> с заданным явно
		/// атрибутом слияния <c>mergeAttr</c>. Во время слияния производится
		/// добавление новых узлов но не производится перезапись уже
		/// существующих узлов.
		/// </summary>
		/// <param name="src">Обновленный узел XML</param>
		/// <param name="dst">Исходный узел, куда добавляются обновления</param>
		/// <param name="mergeAttr">Название атрибута определяющий одинаковые 
		/// узлы (например, Name)</param>
		public static void MergeNodes(XmlNode src, XmlNode dst, string mergeAttr)
		{
			// скопировать из обновленного узла атрибуты
			foreach (XmlNode attrNode in src.Attributes)
				SetAttr(dst, attrNode.Name, GetAttr(src, attrNode.Name));

			// скопировать все обновленные дочерние узлы
			XmlDocument dstDoc = dst.OwnerDocument;
			// At this point dst's attribute values have been overwritten from src; only child
			// nodes are added without replacement. Text and CDATA are always appended, so merging
			// the same source twice duplicates them. Comments and processing instructions in src
			// are ignored.
			foreach (XmlNode childNode in src.ChildNodes)
			{
				switch (childNode.NodeType)
				{
					case XmlNodeType.CDATA:
						dst.AppendChild(dstDoc.CreateCDataSection(childNode.Value));
						break;

					case XmlNodeType.Text:
						dst.AppendChild(dstDoc.CreateTextNode(childNode.Value));
						break;

					case XmlNodeType.Element:
						string mergeValue = GetAttr(childNode, mergeAttr);
						// An element whose merge attribute is missing or empty is always appended
						// as a copy, even if an equal element already exists.
						if (mergeValue.Length == 0)
						{
							// узел не имеет заданного атрибута mergeAttr - просто добавляем
							dst.AppendChild(childNode.Clone());
						}
						else
						{
							// узел имеет заданный атрибут - ищем соответствие
							XmlNode dstNode = dst.SelectSingleNode(childNode.Name + "[@" + mergeAttr + "=" + XPathLiteral(mergeValue) + "]");
							// The match uses both the element name and the merge attribute value.
							// Only the first match in dst is merged, recursively, with the same
							// attribute.
							if (dstNode == null)
								// если не найден - добавляем
								dst.AppendChild(childNode.Clone());
							else
								// если найден - сливаем рекурсивно
								MergeNodes(childNode, dstNode, mergeAttr);
						}
						break;
				}
			}
		}

		// Записать строку в виде строкового литерала XPath
		private static string XPathLiteral(string value)
		{
			// XPath 1.0 literals have no escape sequence. The value is wrapped in whichever quote
			// it lacks; if it contains both, it is split into concat parts, so a'b"c becomes
			// concat('a',"'",'b"c'). null becomes an empty literal.
			value = value ?? "";
			if (value.IndexOf('\'') < 0)
				return "'" + value + "'";
			if (value.IndexOf('"') < 0)
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		#endregion Создание элементов

		#region Расширение XmlNode

		/// <summary>
		/// Получить дочерний узел по имени или создать его, если не найден.
		/// </summary>
		/// <param name="node">Текущий узел, от которого проверяется наличие дочернего узла</param>
		/// <param name="name">Имя дочернего узла</param>
		/// <returns>Найденный или созданный узел</returns>
		public static XmlNode EnsureChild(XmlNode node, string name)
		{
			return node.SelectSingleNode(name) ?? AppendElement(node, name);
		}

		/// <summary>
		/// Получить дочерний узел по имени и значению его атрибута, или создать новый дочерний узел, 
		/// если соответствие не найдено. Новому узлу задаётся указанное имя и заданное значение атрибута.
		/// </summary>
		/// <param name="node">Текущий узел, от которого проверяется наличие дочернего узла</param>
		/// <param name="name">Имя дочернего узла</param>
		/// <param name="attrName">Имя атрибута дочернего узла, по которому идёт создание</param>
		/// <param name="attrValue">Значение аттрибута атрибута дочернего узла, по которому идёт создание</param>
		/// <returns>Найденный или созданный узел</returns>
		public static XmlNode EnsureChild(XmlNode node, string name, string attrName, string attrValue)
		{
			// name and attrName are inserted into the XPath unquoted and must be valid names; only
			// attrValue is quoted. An existing match is returned unchanged.
			XmlNode resultNode = node.SelectSingleNode(String.Format("{0}[@{1}={2}]", name, attrName, XPathLiteral(attrValue)));
			if (resultNode == null)
			{
				resultNode = AppendElement(node, name);
				SetAttr(resultNode, attrName, attrValue);
			}
			return resultNode;
		}

		#endregion

		#region Методы расширения для XmlDocument

		/// <summary>
		/// Получить обязательный атрибут с double значением.
		/// </summary>
		/// <param name="element">Элемент, владелец атрибута</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута</returns>
		public static double NeedDoubleAttr(XmlElement element, string attrName)
		{
			string val = NeedAttr(element, attrName);
			double result;
			// double.TryParse follows the current culture, unlike the XmlConvert-based parsers in
			// XStrUtils.
			if (!double.TryParse(val, out result))
				throw new Exception(String.Format("Невозможно преобразовать значение {0} в double", val));
			return result;
		}

		/// <summary>
		/// Получить обязательный атрибут с целочисленным значением.
		/// </summary>
		/// <param name="element">Элемент, владелец атрибута</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута</returns>
		public static int NeedIntAttr(XmlElement element, string attrName)
		{
			string val = NeedAttr(element, attrName);
			int result;
			if (!int.TryParse(val, out result))
				throw new Exception(String.Format("Невозможно преобразовать значение {0} в int", val));
			return result;
		}

		/// <summary>
		/// Получить обязательный атрибут с Boolen значением.
		/// </summary>
		/// <param name="element">Элемент, владелец атрибута</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута</returns>
		public static bool NeedBoolAttr(XmlElement element, string attrName)
		{
			string val = NeedAttr(element, attrName);
			bool result;
			// bool.TryParse accepts "true" and "false" in any case, with surrounding whitespace,
			// but not "1" or "0", unlike GetBoolAttr.
			if (!bool.TryParse(val, out result))
				throw new Exception(String.Format("Невозможно преобразовать значение {0} в bool", val));
			return result;
		}

		/// <summary>
		/// Получить дочерний элемент, если он задан. Иначе сгенерировать исключение.
		/// </summary>
		/// <param name="parent">Родительский элемент</param>
		/// <param name="childElementName">Имя дочернего элемента</param>
		/// <returns>Найденный дочерний элемент</returns>
		public static XmlElement NeedChildElement(XmlElement parent, string childElementName)
		{
			// The cast throws InvalidCastException if the XPath selects a node that is not an
			// element, such as an attribute.
			XmlElement result = (XmlElement)parent.SelectSingleNode(childElementName);
			if (result == null)
				throw new Exception(
					String.Format("У элемента {0} не задан обязательный элемент {1}", parent.Name, childElementName));
			return result;
		}

		#endregion


		#region Utils для работы с двоичным форматом XML

		// Перечисление типов двоичного узла 
		private enum NodeType
		{
			/// <summary>
			/// Values equal the DOM node type numbers and are compared with one raw byte from the
			/// stream.
			/// </summary>
			NodeElement = 1,
			NodeText = 3,
			NodeCdataSection = 4,
			NodeProcessingInstruction = 7,
			NodeComment = 8
		}

		// Класс, являющийся оболочкой для Stream'а, довавляющий к нему
		// возможности чтения типизированных данных, строк и вариантов
		private class BinStmReader
		{
			// Перечисление вариантных (встроенных) типов
			private enum VariantType
			{
				// стандартные (равные OLE-типам)
				Empty = 0,
				Null = 1,
				Smallint = 2,
				Integer = 3,
				Single = 4,
				Double = 5,
				Currency = 6,
				Date = 7,
				String = 8,
				Boolean = 11,
				Shortint = 16,
				Byte = 17,
				Word = 18,
				Longword = 19,
				Int64 = 20,
				// специфичные для IBX
				AnsiString = 256,
				// массив - только в комбинации с другими типами
				Array = 8192,
				/// <summary>
				/// Array is a flag combined with an element type; only the byte combination is
				/// read.
				/// </summary>
				ByteArray = Array | Byte
			}

			// Внутренний класс для чтения вариантных (встроенных) типов
			[StructLayout(LayoutKind.Explicit)]
			private struct VariantValue
			{
				// Поля
				[FieldOffset(0)] public readonly sbyte VShortint;
				/// <summary>
				/// All typed fields share offset 0. Bytes written through b0..b7 are reread as
				/// whichever field is needed, in the host's byte order, without any swapping.
				/// </summary>
				[FieldOffset(0)] public readonly byte VByte;
				[FieldOffset(0)] public readonly short VSmallint;
				[FieldOffset(0)] public readonly ushort VWord;
				[FieldOffset(0)] public readonly ushort VBoolean;
				[FieldOffset(0)] public readonly int VInteger;
				[FieldOffset(0)] public readonly uint VLongword;
				[FieldOffset(0)] public readonly float VSingle;
				[FieldOffset(0)] public readonly double VDouble;
				[FieldOffset(0)] public readonly long VInt64;
				// Байтовые "заплатки" для присвоения данных из Stream'а
				[FieldOffset(0)] private byte b0;
				[FieldOffset(1)] private byte b1;
				[FieldOffset(2)] private byte b2;
				[FieldOffset(3)] private byte b3;
				[FieldOffset(4)] private byte b4;
				[FieldOffset(5)] private byte b5;
				[FieldOffset(6)] private byte b6;
				[FieldOffset(7)] private byte b7;
				// Методы, присваивающие значения байтам VariantValue
				public void Assign1(byte[] bytes)
				{
					// Assign1 and Assign2 leave the higher bytes untouched, so after a short read
					// only the field of matching width is meaningful.
					b0 = bytes[0];
				}

				public void Assign2(byte[] bytes)
				{
					b0 = bytes[0];
					b1 = bytes[1];
				}

				public void Assign4(byte[] bytes)
				{
					b0 = bytes[0];
					b1 = bytes[1];
					b2 = bytes[2];
					b3 = bytes[3];
				}

				public void Assign8(byte[] bytes)
				{
					b0 = bytes[0];
					b1 = bytes[1];
					b2 = bytes[2];
					b3 = bytes[3];
					b4 = bytes[4];
					b5 = bytes[5];
					b6 = bytes[6];
					b7 = bytes[7];
				}
			}

			// Методы и поля BinStmReader'а
			private readonly Stream FStream; // реальный Stream
			private byte[] FBuffer; // буфер чтения из потока
			private VariantValue FVariantBuffer; // переменная для чтения вариантных типов
			/// <summary>
			/// Never set to true in this class, so ReadString always reads code page 1251 strings.
			/// </summary>
			private bool UseWideChars = false;


			// Конструктор
			public BinStmReader(Stream stream)
			{
				FStream = stream;
				// The value is discarded; consuming its four bytes puts the name table next.
				ReadVariant4(); // первое значение в потоке всегда кодируется 4-х байтовым целым
			}

			// Проверить, что размер данных допустим и не превышает остаток потока
			public void CheckSize(long count)
			{
				// The upper bound applies only to seekable streams; for other streams a short
				// stream is caught by ReadBuffer's end-of-data check. Negative counts, which the
				// four-byte form of ReadLongint can produce, are always rejected.
				if (count < 0 || (FStream.CanSeek && count > FStream.Length - FStream.Position))
					throw new XmlException("Ошибка чтения двоичного Xml: некорректный размер данных.");
			}

			// Читаем в буфер Count байт
			public void ReadBuffer(int count)
			{
				CheckSize(count);
				// The buffer only grows and is shared by all reads. Its bytes past count are
				// stale, and each result must be used before the next read.
				if (FBuffer == null || FBuffer.Length < count)
					FBuffer = new byte[count];
				int offset = 0;
				// Stream.Read may return fewer bytes than requested, so the loop runs until count
				// bytes arrive or the stream ends.
				while (offset < count)
				{
					int read = FStream.Read(FBuffer, offset, count - offset);
					if (read <= 0)
						throw new XmlException("Ошибка чтения двоичного Xml: неожиданный конец данных.");
					offset += read;
				}
			}

			// Прочитать 4-х байтовое целое в кодированном формате
			public int ReadLongint()
			{
				ReadBuffer(1); // 1 байт всегда читаем
				byte firstByte = FBuffer[0];
				// Values 0 to 127 take one byte.
				if (firstByte < 128)
					// 1-байтовый формат
					return firstByte;
				// 255 marks a four-byte value in host byte order, which can be negative.
				if (firstByte == 255)
				{
					// 4-байтовый формат
					VariantValue vValue = new VariantValue();
					ReadBuffer(4);
					vValue.Assign4(FBuffer);
					return vValue.VInteger;
				}
				else
				{
					// 2-байтовый формат
					ReadBuffer(1);
					// A first byte from 128 to 254 starts the two-byte form, with its low 7 bits
					// as the high byte. For example, 0x81 0x2C gives (1 << 8) | 44 = 300, and the
					// largest value is 126 * 256 + 255 = 32511.
					return ((firstByte & ~0x80) << 8) | FBuffer[0];
				}
			}


			// Прочитать ANSI-строку из потока (кодировка 1251)
			private string ReadAnsiString()
			{
				// size is a byte count.
				int size = ReadLongint();
				if (size == 0)
					return string.Empty;

				ReadBuffer(size);
				return Encoding.GetEncoding(1251).GetString(FBuffer, 0, size);
			}

			// Прочитать WIDE-строку из потока
			private string ReadWideString()
			{
				// size counts UTF-16 characters of two bytes each, so a size of 3 reads 6 bytes.
				int size = ReadLongint();
				if (size == 0)
					return string.Empty;
				
				// Multiplied as long so that a size above 2^30 is rejected here instead of
				// wrapping around in int.
				CheckSize((long)size * 2);
				ReadBuffer(size * 2);
				return Encoding.Unicode.GetString(FBuffer, 0, size * 2);
			}

			// Прочитать строку в соответствующем потоку формате
			public string ReadString()
			{
				return UseWideChars ? ReadWideString() : ReadAnsiString();
			}

			// Чтение переменных VariantValue
			private VariantValue ReadVariant1()
			{
				ReadBuffer(1);
				FVariantBuffer.Assign1(FBuffer);
				return FVariantBuffer;
			}

			private VariantValue ReadVariant2()
			{
				ReadBuffer(2);
				FVariantBuffer.Assign2(FBuffer);
				return FVariantBuffer;
			}

			private VariantValue ReadVariant4()
			{
				ReadBuffer(4);
				FVariantBuffer.Assign4(FBuffer);
				return FVariantBuffer;
			}

			private VariantValue ReadVariant8()
			{
				ReadBuffer(8);
				FVariantBuffer.Assign8(FBuffer);
				return FVariantBuffer;
			}

			// Прочитать вариантный тип в виде синтаксической строки для
			// записи в качестве текстового XML
			public string ReadVariantAsXStr()
			{
				// The type code uses the same compact integer form as counts. Codes without a case
				// raise XmlException.
				VariantType vType = (VariantType) ReadLongint();

				switch (vType)
				{
					case VariantType.Empty:
						return string.Empty;
					case VariantType.Null:
						return XStrUtils.XStrNull;
					case VariantType.Smallint:
						return XStrUtils.ToXStr(ReadVariant2().VSmallint);
					case VariantType.Integer:
						return XStrUtils.ToXStr(ReadVariant4().VInteger);
					case VariantType.Single:
						return XStrUtils.ToXStr(ReadVariant4().VSingle);
					case VariantType.Double:
						return XStrUtils.ToXStr(ReadVariant8().VDouble);
					case VariantType.Currency:
						// A 64-bit integer scaled by 10000, so 123456 becomes 12.3456.
						decimal dec = ReadVariant8().VInt64;
						return XStrUtils.ToXStr(dec / 10000);
					case VariantType.Date:
						// An OLE Automation date, written to whole seconds by ToXStr(DateTime).
						return XStrUtils.ToXStr(DateTime.FromOADate(ReadVariant8().VDouble));
					case VariantType.String:
						// Type String is always UTF-16, regardless of UseWideChars.
						return ReadWideString();
					case VariantType.Boolean:
						// Any nonzero 16-bit value counts as true.
						return XStrUtils.ToXStr(ReadVariant2().VBoolean != 0);
					case VariantType.Shortint:
						return XStrUtils.ToXStr(ReadVariant1().VShortint);
					case VariantType.Byte:
						return XStrUtils.ToXStr(ReadVariant1().VByte);
					case VariantType.Word:
						return XStrUtils.ToXStr(ReadVariant2().VWord);
					case VariantType.Longword:
						return XStrUtils.ToXStr(ReadVariant4().VLongword);
					case VariantType.Int64:
						return XStrUtils.ToXStr(ReadVariant8().VInt64);
					case VariantType.AnsiString:
						return ReadAnsiString();
					case VariantType.ByteArray:
						// The bytes are returned as Base64 text.
						int size = ReadLongint();
						ReadBuffer(size);
						return Convert.ToBase64String(FBuffer, 0, size);
					default:
						throw new XmlException("Ошибка чтения двоичного Xml: некорректный тип.");
				}
			}

			// Прочитать один байт из потока
			public int ReadByte()
			{
				// Returns -1 at the end of the stream. That value matches no NodeType, so
				// ReadChilds raises its invalid node type error.
				return FStream.ReadByte();
			}
		}

		// Класс, моделирующий набор имён полей Xml-документа
		private class BinaryXmlNameTable
		{
			// Поля
			private readonly string[] FNames;

			// Конструктор
			public BinaryXmlNameTable(BinStmReader reader)
			{
				int count = reader.ReadLongint(); // читаем количество имён
				// Each name takes at least one byte, so a count larger than the rest of the stream
				// is rejected before the array is allocated.
				reader.CheckSize(count);
				FNames = new string[count];       // и выделяем память для массива
				// читаем имена в массив
				for (int i = 0; i < count; i++)
					FNames[i] = reader.ReadString();

				// Теперь прочитаем количество замен в имени (replacements)
				reader.ReadLongint();
				// далее читаем следующую информацию, 
				// хоть ее и не нужно обрабатывать:
				// IndexOfPropertyName, Count и Count*4 байт замен
				count = reader.ReadLongint();
				// Each entry is an integer, a count, and count*4 bytes. The long multiplication
				// keeps a large count from wrapping before the check.
				for (int i = 0; i < count; i++)
				{
					reader.ReadLongint();
					int charCount = reader.ReadLongint();
					reader.CheckSize((long)charCount*4);
					reader.ReadBuffer(charCount*4);
				}
			}

			// Индексатор
			public string this[int index]
			{
				get
				{
					// An out-of-range index from the stream is reported as XmlException rather
					// than IndexOutOfRangeException.
					if (index < 0 || index >= FNames.Length)
						throw new XmlException("Ошибка чтения двоичного Xml: некорректный индекс имени.");
					return FNames[index];
				}
			}
		}


		/// <summary>
		/// Загрузка двоичного Xml с заменой имён тэгов
		/// </summary>
		/// <param name="stream">Источник двоичных данных</param>
		/// <returns>Результирующий XML-документ</returns>
		public static XmlDocument LoadBinaryOrTextualXml(Stream stream)
		{
			// Если XML-документ может иметь бинарный формат, то пользуемся соъотвествующим
			// методом. Иначе - используем обычный Xml-парсер

			if (stream.Length > BinXmlSignature.Length)
			{
				// Чтение заголовка BinXmlSignature
				byte[] sign = new byte[BinXmlSignature.Length];
				// Length and Position require a seekable stream. The signature is compared as
				// ASCII from the current position; on a match, binary reading continues right
				// after it.
				long pos = stream.Position;
				stream.Read(sign, 0, sign.Length);
				if (Encoding.ASCII.GetString(sign, 0, sign.Length) == BinXmlSignature) 
				{
					// Это двоичный файл, грузим его
					return LoadBinaryXml(stream);
				}
				else
				{
					// Это может быть обычный XML-файл, возвращаем позицию
					stream.Position = pos;
				}
			}
			// Неизвестно откуда прилетели данные, грузим обычным парсером
			StreamReader sr = new StreamReader(stream, Encoding.GetEncoding(1251));
			// Without the signature, the text is decoded as code page 1251 unless a byte order
			// mark says otherwise. The reader is not disposed, so the caller's stream stays open.
			XmlDocument d = new XmlDocument();
			d.Load(sr);
			return d;
		}

		/// <summary>
		/// Загрузка binary xml из потока
		/// </summary>
		/// <param name="stream">Поток источника XML-данных</param>
		/// <returns>Результирующий Xml-документ</returns>
		public static XmlDocument LoadBinaryXml(Stream stream)
		{
			// The format fixes the order: a four-byte header value, the name table, then the node
			// tree. The document itself takes the place of the root node.
			BinStmReader reader = new BinStmReader(stream);
			BinaryXmlNameTable names = new BinaryXmlNameTable(reader);
			XmlDocument document = new XmlDocument();
			ReadNode(document, document, reader, names);
			return document;
		}

		// Читаем узел и его подэлементы и атрибуты
		private static void ReadNode(XmlDocument doc, XmlNode node, BinStmReader reader, BinaryXmlNameTable names)
		{
			// Чтение атрибутов
			int attrCount = reader.ReadLongint();
			// A node holds an attribute count, then a name index and a value for each attribute,
			// then the child count and the children.
			for (int i = 0; i < attrCount; i++)
			{
				string propertyName = names[reader.ReadLongint()];
				SetAttr(node, propertyName, reader.ReadVariantAsXStr());
			}
			// Чтение дочерних элементов
			ReadChilds(doc, node, reader, names, reader.ReadLongint());
		}

		// Чтение дочерних элементов и их атрибутов
		private static void ReadChilds(
			XmlDocument doc, XmlNode parentNode, BinStmReader reader, BinaryXmlNameTable names, int childCount)
		{
			for (int i = 0; i < childCount; i++)
			{
				// The node type is one raw byte, not the compact integer form used elsewhere.
				switch ((NodeType)reader.ReadByte())
				{
					case NodeType.NodeElement:
						string elementName = names[reader.ReadLongint()];
						XmlNode childNode = doc.CreateElement(elementName);
						parentNode.AppendChild(childNode);
						// The element's text is set before ReadNode adds children, so it comes
						// first among the element's child nodes.
						childNode.InnerText = reader.ReadVariantAsXStr();
						// Recursion goes one level per nesting level of the input.
						ReadNode(doc, childNode, reader, names);
						break;
					case NodeType.NodeText:
						parentNode.AppendChild(doc.CreateTextNode(reader.ReadVariantAsXStr()));
						break;
					case NodeType.NodeCdataSection:
						parentNode.AppendChild(doc.CreateCDataSection(reader.ReadString()));
						break;
					case NodeType.NodeProcessingInstruction:
						// Processing instructions are read and dropped; nothing is appended.
						reader.ReadLongint();
						reader.ReadString();
						ReadProcessingInstructionData(reader);
						break;
					case NodeType.NodeComment:
						XmlNode commentNode = doc.CreateComment(reader.ReadString());
						parentNode.AppendChild(commentNode);
						break;
					default:
						throw new XmlException("Ошибка чтения двоичного XML: некорректный тип узла");
				}
			}
		}

		/// <summary>
		/// Reads a count of index and value pairs, then one trailing integer; all of it is
		/// discarded.
		/// </summary>
		private static void ReadProcessingInstructionData(BinStmReader reader)
		{
			int r = reader.ReadLongint();
			for (int i = 0; i < r; i++)
			{
				reader.ReadLongint();
				reader.ReadVariantAsXStr();
			}
			reader.ReadLongint();
		}

		#endregion


		#region Расширение XmlRequest

		/// <summary>
		/// Делегат для обработки входящих запросов
		/// </summary>
		/// <param name="request">Входящий запрос</param>
		/// <param name="response">Корень ответа</param>
		public delegate void XmlRequestHandler(XmlNode request, XmlNode response);

		/// <summary>
		/// Вспомогательный класс для разбора запросов/ответов XML Admin API.
		/// </summary>
		public class XmlRequestDispatcher
		{
			// Информация об обработчике запросов
			public class HandlerInfo
			{
				// Конструктор
				public HandlerInfo(string responseName, XmlRequestHandler handler)
				{
					ResponseName = responseName;
					Handler = handler;
				}

				// Поля
				public string ResponseName;
				public XmlRequestHandler Handler;
			}
			/// <summary>
			/// Keyed by request element name, case-sensitive. Add throws ArgumentException on a
			/// duplicate request name.
			/// </summary>
			readonly Hashtable FHandlers;

			/// <summary>
			/// Holds per-call state that ReplaceResponse changes, so one instance handles one
			/// DispatchRequest at a time.
			/// </summary>
			private XmlDocument FResponseDocument;

			/// <summary>
			/// Замещение обработчиком XML-документа ответа (по умолчанию собладает внутренний
			/// документ). Например, обработчик может переназначит XML-документ ответа, чтобы
			/// загружать большие данные из внешнего файла.
			/// </summary>
			/// <param name="response">Новый документ ответа</param>
			public void ReplaceResponse(XmlDocument response)
			{
			    // During a batch this replaces only the current sub-request's document, whose root
			    // element is then copied into the batch response. The replacement must have a root
			    // element.
			    FResponseDocument = response;
			}

			// Конструктор
			public XmlRequestDispatcher()
			{
				FHandlers = new Hashtable();
			}

			// Метод для добавления обработчика запросов
			public void Add(string requestName, string responseName, XmlRequestHandler handler)
			{
				FHandlers.Add(requestName, new HandlerInfo(responseName, handler));
			}

			// Обработка одиночного запроса
			// Возвращает true если запрос обработан и false если не обработан
			bool HandleRequest(XmlNode request, XmlDocument responseDoc, XmlNode responseRoot)
			{
				HandlerInfo info = FHandlers[request.Name] as HandlerInfo;
				if (info == null)
					return false;

				XmlNode response;
				if (responseRoot != null)
					response = XmlUtils.AppendElement(responseRoot, info.ResponseName);
				else
				{
					// Without a response root, the document is cleared and gets a new root named
					// after the handler's response.
					responseDoc.RemoveAll();
					responseDoc.AppendChild(responseDoc.CreateElement(info.ResponseName));
					response = responseDoc.DocumentElement;
				}

				// The handler may swap FResponseDocument through ReplaceResponse; callers read
				// that field, not responseDoc.
				info.Handler(request, response);

				return true;
			}

			/// <summary>
			/// Диспетчеризация запроса к зарегистрированным обработчикам
			/// </summary>
			/// <param name="request">Входящий запрос</param>
			/// <returns>Ответ на запрос, документ генерируется в теле метода</returns>
			public XmlDocument DispatchRequest(XmlDocument request)
			{
				// Функции-обработчики генерируют частный ответ - часть целого ответа.
				// Здесь в зависимости оттого имеется или нет батч запросов производится сборка ответа
				// из фрагментов.
				XmlElement requestRoot = request.DocumentElement;
				FResponseDocument  = new XmlDocument();
				// An empty request document yields an empty response document with no root.
				if (requestRoot != null)
				{
					// The root is first tried as a single request. Only when no handler is
					// registered for its name is it treated as a batch whose element children are
					// separate requests.
					if (!HandleRequest(requestRoot, FResponseDocument, null))
					{
						// Обработка батч запросов
						XmlElement batchResponse = (XmlElement)FResponseDocument.AppendChild(FResponseDocument.CreateElement("BatchResponse"));
						XmlDocument doc = FResponseDocument;
						foreach (XmlNode subRequest in requestRoot.ChildNodes)
						{
							if (subRequest.NodeType == XmlNodeType.Element)
							{
								// Each sub-request gets a fresh document, so its handler can
								// replace it without touching the batch response.
								FResponseDocument = new XmlDocument();
								// Sub-requests without a handler add nothing. The result is
								// imported deeply, because nodes cannot move between documents.
								if (HandleRequest(subRequest, FResponseDocument, null))
									batchResponse.AppendChild(doc.ImportNode(FResponseDocument.DocumentElement, true));
							}
						}
						// Restored so the batch document is returned, even if a handler called
						// ReplaceResponse.
						FResponseDocument  = doc;
					}
				}
				return FResponseDocument;
			}
		}

		#endregion // Расширение XmlRequest

		#endregion Static methods
	}
}
