using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Attachments
{
	/// <summary>Прикреплённый файл, который можно добавить или изменить (ObjectAttachments.Commit).</summary>
	public class ObjectAttachment : FileAttachment
	{
		internal ObjectAttachment()
		{
		}

		public ObjectAttachment(string fileName, string caption, string description)
		{
			FileName = fileName;
			Caption = caption;
			Description = description;
		}

		/// <summary>Файл, содержимое которого копируется в папку объекта при Commit.</summary>
		internal string DataFile { get; private set; }

		internal void SetFileName(string fileName)
		{
			FileName = fileName;
		}

		public void SetDataFile(string path)
		{
			DataFile = path;
		}
	}
}
