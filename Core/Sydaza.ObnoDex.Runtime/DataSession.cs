using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Сессия работы с данными приложения: объекты по классам (один экземпляр на класс и id),
	/// изменения в памяти до Commit, который пишет их в базу одной транзакцией.
	/// </summary>
	public class DataSession : IDisposable
	{
		/// <summary>Номер собственной группы идентификаторов базы в таблице _ObnoDexIdGroups.</summary>
		internal const int OwnIdGroup = 1;

		private readonly DataApplication FApplication;
		private readonly string FUserAccount;
		/// <summary>
		/// A storage is created per class on first access by the indexer. Commit, Rollback and
		/// Dispose work only on storages created so far.
		/// </summary>
		private readonly Dictionary<MetadataClass, DataStorage> FStorages = new Dictionary<MetadataClass, DataStorage>();
		private readonly DataObject FUntypedNullObject;
		private InDbDatabase FDb;

		internal DataSession(DataApplication application, string userAccount)
		{
			FApplication = application;
			FUserAccount = userAccount;
			FUntypedNullObject = new DataObject(this);
		}

		public DataApplication Application
		{
			get { return FApplication; }
		}

		public string UserAccount
		{
			get { return FUserAccount; }
		}

		/// <summary>Пользователь приложения с учётной записью сессии или null.</summary>
		public ApplicationUser CurrentUser
		{
			get { return FApplication.Settings.Users.FindByAccount(FUserAccount); }
		}

		/// <summary>Соединение сессии с базой приложения (открывается при первом обращении).</summary>
		public InDbDatabase Db
		{
			// The connection is opened lazily. After Dispose, the next access opens a new one.
			get { return FDb ?? (FDb = FApplication.OpenDatabase()); }
		}

		public DataStorage this[string className]
		{
			get { return this[FApplication.Metadata.Classes.Need(className)]; }
		}

		public DataStorage this[MetadataClass metadataClass]
		{
			get
			{
				DataStorage result;
				if (!FStorages.TryGetValue(metadataClass, out result))
					FStorages.Add(metadataClass, result = new DataStorage(this, metadataClass));
				return result;
			}
		}

		/// <summary>Пустой объект без класса.</summary>
		public DataObject UntypedNullObject
		{
			get { return FUntypedNullObject; }
		}

		/// <summary>Ошибки в виртуальных свойствах представлений дают пустой текст вместо исключения.</summary>
		public bool IgnoreErrorsInObjectViewVirtualProperties { get; set; }

		/// <summary>Режим журнала изменений: при Enable Commit дописывает изменения в Log/yyyy-MM-dd.csv (UpdateLogWriter).</summary>
		public UpdateLogMode UpdateLogMode { get; set; }

		/// <summary>Добавляет в скрипт библиотеки метаданных script-lib[@name] с перечисленными именами.</summary>
		public void AddScriptLibs(Scripting.ScriptControl script, string[] libs)
		{
			foreach (string lib in libs)
			{
				// The name is trimmed. A missing library throws, and any code already added stays
				// in the script.
				XmlNode libNode = FApplication.Metadata.SourceNode.SelectSingleNode("script-lib[@name='" + lib.Trim() + "']");
				if (libNode == null)
					throw new ObnoDexException(string.Format("Не найдена библиотека скриптов \"{0}\".", lib.Trim()));
				script.AddCode(libNode.InnerText);
			}
		}

		/// <summary>Записывает новые, изменённые и удалённые объекты одной транзакцией.</summary>
		public void Commit()
		{
			// AcceptChanges and the log append run only after the transaction returns. If writing
			// throws, objects keep their pending changes and no log entry is written.
			var updates = UpdateLogMode == UpdateLogMode.Enable ? UpdateLogWriter.CollectUpdates(FStorages.Values.ToList()) : null;
			Db.InTransaction(() =>
			{
				foreach (DataStorage storage in FStorages.Values)
					storage.WriteChanges();
			});
			foreach (DataStorage storage in FStorages.Values)
				storage.AcceptChanges();
			if (updates != null && updates.Count > 0)
				UpdateLogWriter.Append(this, updates);
		}

		/// <summary>Отменяет изменения: новые объекты исчезают, остальные получают прочитанные значения.</summary>
		public void Rollback()
		{
			foreach (DataStorage storage in FStorages.Values)
				storage.RejectChanges();
		}

		public void Dispose()
		{
			// Dropping the storages discards every cached object and pending change.
			FStorages.Clear();
			if (FDb != null)
				FDb.Dispose();
			FDb = null;
		}

		/// <summary>Объект по ссылке вида "id:класс" (DataObject.GetObjectRef).</summary>
		public DataObject GetObjectFromRef(string objectRef)
		{
			// The split is at the first colon: "abc:Person" gives id "abc" and class "Person". A
			// null, empty or colon-free ref gives the untyped null object.
			int separator = string.IsNullOrEmpty(objectRef) ? -1 : objectRef.IndexOf(':');
			if (separator < 0)
				return FUntypedNullObject;
			return this[objectRef.Substring(separator + 1)][new DataId(objectRef.Substring(0, separator))];
		}

		/// <summary>Добавляет в список все объекты, загруженные в сессию.</summary>
		public void QueryCachedObjects(DataObjectList objects)
		{
			foreach (DataStorage storage in FStorages.Values)
				foreach (DataObject obj in storage.CachedObjects)
					objects.Add(obj);
		}

		/// <summary>Для каждого объекта - объекты (в том числе его класса), чьи ссылки сейчас указывают на него.</summary>
		public DataObjectExternalLinks[] QueryExternalLinks(params DataObject[] objects)
		{
			DataObjectExternalLinks[] result = new DataObjectExternalLinks[objects.Length];
			for (int i = 0; i < objects.Length; i++)
			{
				DataObject obj = objects[i];
				List<DataObjectExternalLink> links = new List<DataObjectExternalLink>();
				// The references checked are the class's external refs plus its own associations
				// that point back at its class, so self-references are found too.
				foreach (MetadataAssociationRef reference in obj.Class.ExternalRefs.Concat(
					obj.Class.Associations.SelectMany(a => a.Refs).Where(r => r.RefClass == obj.Class)))
				{
					MetadataProperty property = reference.Association.Property;
					DataObject[] linked = this[reference.Association.Class]
						.Query(null, string.Format("[{0}] = ?", property.DataField), obj.Id)
						.Where(o => obj.SameObject(o.GetLink(property))).ToArray();
					if (linked.Length > 0)
						links.Add(new DataObjectExternalLink(reference, linked));
				}
				result[i] = new DataObjectExternalLinks(obj, links);
			}
			return result;
		}

		#region Идентификаторы

		public DataId GenerateId()
		{
			return GenerateIds(1)[0];
		}

		/// <summary>Новые id собственной группы базы (счётчик в _ObnoDexIdGroups).</summary>
		public DataId[] GenerateIds(int count)
		{
			long last = 0;
			Db.InTransaction(() =>
			{
				// This makes sure the own group row exists before its counter is incremented.
				GetIdGroups();
				// Example: LastNumber 10 and count 3 make LastNumber 13, and the ids get numbers
				// 11, 12 and 13.
				Db.Execute("UPDATE [_ObnoDexIdGroups] SET [LastNumber] = [LastNumber] + ? WHERE [LocalId] = ?", count, OwnIdGroup);
				last = Convert.ToInt64(Db.QueryValue("SELECT [LastNumber] FROM [_ObnoDexIdGroups] WHERE [LocalId] = ?", OwnIdGroup));
			});
			DataId[] result = new DataId[count];
			for (int i = 0; i < count; i++)
				result[i] = new DataId(DataId.ToBase36(OwnIdGroup, DataId.GroupLength) + DataId.ToBase36(last - count + 1 + i, DataId.Length - DataId.GroupLength));
			return result;
		}

		/// <summary>Регистрационный номер: следующее значение счётчика RegNo в _ObnoDexCustomNoObject.</summary>
		public string GenerateRegNo()
		{
			long number = 0;
			Db.InTransaction(() =>
			{
				object last = Db.QueryValue("SELECT [LastObjectNumber] FROM [_ObnoDexCustomNoObject] WHERE [ObjectKindShortcut] = ?", "RegNo");
				// With no RegNo row, numbering starts at 1 and the row is inserted with
				// GroupNumber 1. The result is a plain decimal string.
				number = last == null ? 1 : Convert.ToInt64(last) + 1;
				if (last == null)
					Db.Execute("INSERT INTO [_ObnoDexCustomNoObject] ([ObjectKindShortcut], [GroupNumber], [LastObjectNumber]) VALUES (?, 1, ?)", "RegNo", number);
				else
					Db.Execute("UPDATE [_ObnoDexCustomNoObject] SET [LastObjectNumber] = ? WHERE [ObjectKindShortcut] = ?", number, "RegNo");
			});
			return number.ToString();
		}

		/// <summary>Группы идентификаторов базы; собственная группа (номер 1, глобальный id - GUID) создаётся при первом обращении.</summary>
		public IdGroupList GetIdGroups()
		{
			if (Db.QueryValue("SELECT [GlobalId] FROM [_ObnoDexIdGroups] WHERE [LocalId] = ?", OwnIdGroup) == null)
				AddIdGroup(OwnIdGroup, Guid.NewGuid().ToString("B").ToUpperInvariant());
			IdGroupList result = new IdGroupList();
			using (InDbCommand command = Db.CreateCommand("SELECT [GlobalId], [LocalId] FROM [_ObnoDexIdGroups] ORDER BY [LocalId]"))
			using (IDataReader reader = command.ExecuteReader())
				while (reader.Read())
					result.Add(new IdGroup(reader.GetString(0), Convert.ToInt32(reader.GetValue(1))));
			return result;
		}

		/// <summary>
		/// Преобразователь id другой базы: её группы (номер там, глобальный id) сопоставляются группам этой базы
		/// по глобальному id; недостающие группы добавляются сюда под следующими номерами.
		/// </summary>
		public IdConverter GetIdConverter(IdGroupList foreignGroups)
		{
			Dictionary<int, int> map = new Dictionary<int, int>();
			for (int i = 0; i < foreignGroups.Count; i++)
			{
				IdGroup foreign = foreignGroups[i];
				// Groups are re-read on each pass, so a group added earlier in the loop is
				// matched, not added twice.
				IdGroup local = GetIdGroups().Cast<IdGroup>().FirstOrDefault(g => g.GlobalId == foreign.GlobalId);
				// A missing group gets MAX(LocalId) + 1. For example, local groups 1 and 2 make
				// the new group 3. The map is keyed by the other base's group number.
				int localId = local != null ? local.LocalId : Convert.ToInt32(Db.QueryValue("SELECT MAX([LocalId]) FROM [_ObnoDexIdGroups]")) + 1;
				if (local == null)
					AddIdGroup(localId, foreign.GlobalId);
				map[foreign.LocalId] = localId;
			}
			return new IdConverter(map);
		}

		private void AddIdGroup(int localId, string globalId)
		{
			Db.Execute("INSERT INTO [_ObnoDexIdGroups] ([LocalId], [GlobalId], [LastNumber]) VALUES (?, ?, 0)", localId, globalId);
		}

		#endregion
	}
}
