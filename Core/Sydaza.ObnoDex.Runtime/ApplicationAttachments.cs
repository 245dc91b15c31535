/*
 * Builds attachment folder paths under the application root, for example
 * root/Web/Attachments/<IdentName>.
 */
using System.IO;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Папки прикреплённых файлов: Web/Attachments/&lt;IdentName класса&gt;/&lt;id объекта&gt;.</summary>
	public class ApplicationAttachments
	{
		private readonly string FRootFolder;

		internal ApplicationAttachments(string rootFolder)
		{
			FRootFolder = rootFolder;
		}

		public string GetClassFolder(MetadataClass metadataClass)
		{
			return Path.Combine(FRootFolder, "Web", "Attachments", metadataClass.IdentName);
		}
	}
}
