/*
 * Collects each element that OnSave reports. On Commit it appends one line per element to
 * saved-contracts.log in the application's Web folder. The idMapping passed to Commit turns an
 * element's id attribute into the id it received on save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ObnoDex.Events;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Sample
{
	/// <summary>
	/// Обработчик сохранения договоров: после успешного сохранения дописывает в Web/saved-contracts.log
	/// строку "время пользователь id состояние номер" для каждого договора (id созданных - новые).
	/// </summary>
	public class ContractSaveHandler : ObnoDexEventHandler
	{
		private readonly List<XmlElement> FSaved = new List<XmlElement>();

		public ContractSaveHandler(DataApplication application, string userName) : base(application, userName)
		{
		}

		protected override void OnSave(XmlElement element)
		{
			FSaved.Add(element);
		}

		public override void Commit(Dictionary<string, string> idMapping)
		{
			string folder = Path.Combine(Application.Settings.RootFolder, "Web");
			// CreateDirectory does nothing if the folder already exists, so the append below
			// always has a folder to write into.
			Directory.CreateDirectory(folder);
			using (StreamWriter log = File.AppendText(Path.Combine(folder, "saved-contracts.log")))
				foreach (XmlElement element in FSaved)
				{
					string id = element.GetAttribute("id");
					string newId;
					// An id with no entry in idMapping is written unchanged. An element without a
					// Number child writes an empty last field.
					log.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} {4}", DateTime.Now, User, idMapping.TryGetValue(id, out newId) ? newId : id,
						element.GetAttribute("state"), element.SelectSingleNode("Number") != null ? element.SelectSingleNode("Number").InnerText : "");
				}
		}
	}
}
