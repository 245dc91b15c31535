/*
 * Holds an attachment's metadata and writes it as one XML element: the file, caption and read-only
 * attributes, optional certificate, signing and user attributes, and the description as element
 * text.
 */
using System;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Прикреплённый к объекту файл: строка таблицы _ObnoDexFileAttachments, файл -
	/// в папке Settings.Attachments.GetClassFolder(класс)/&lt;id объекта&gt;/.
	/// </summary>
	public class FileAttachment
	{
		public string Id { get; internal set; }
		/// <summary>
		/// The file name can be set only by this class or its subclasses.
		/// </summary>
		public string FileName { get; protected set; }
		public string Caption { get; set; }
		public string Description { get; set; }
		public bool ReadOnly { get; internal set; }
		public string CertSubject { get; internal set; }
		public string CertIssuer { get; internal set; }
		public DateTime? SigningTime { get; internal set; }
		public string Signature { get; internal set; }
		public string UserAccount { get; internal set; }

		/// <summary>Описание в формате списка _sys_attachment_list.xml: атрибуты файла, текст - описание.</summary>
		public void SaveToXml(XmlElement element)
		{
			element.SetAttribute("file", FileName);
			// A null caption or description becomes an empty string, so the caption attribute and
			// the element text are always written.
			element.SetAttribute("caption", Caption ?? "");
			element.SetAttribute("read-only", XStrUtils.ToXStr(ReadOnly));
			SetOptional(element, "certSubject", CertSubject);
			SetOptional(element, "certIssuer", CertIssuer);
			// A SigningTime without a value is passed on as null and so is left out.
			SetOptional(element, "signingTime", SigningTime.HasValue ? XStrUtils.ToXStr(SigningTime.Value) : null);
			SetOptional(element, "signature", Signature);
			SetOptional(element, "userAccount", UserAccount);
			element.InnerText = Description ?? "";
		}

		private static void SetOptional(XmlElement element, string name, string value)
		{
			// Only null leaves an attribute out; an empty string is still written.
			if (value != null)
				element.SetAttribute(name, value);
		}
	}
}
