using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Attachments
{
	/// <summary>Прикреплённый файл, который можно добавить или изменить (ObjectAttachments.Commit).</summary>
	public class ObjectAttachment : FileAttachment
	{
		public ObjectAttachment(string fileName, string caption, string description)
		{
			FileName = fileName;
			Caption = caption;
			Description = description;
		}

		/// <summary>Файл, содержимое которого копируется в папку объекта при Commit.</summary>
		internal string DataFile { get; private set; }

		public void SetDataFile(string path)
		{
			DataFile = path;
		}
	}
}
