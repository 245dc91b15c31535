/*
 * Finds an application folder by id, loads its settings and metadata, and shares them between
 * instances through a static cache keyed by install path and id. Init checks the cache under a
 * lock and calls Load only on a miss, while Reload always calls Load. Load reads _db_info.xml,
 * builds settings and metadata from it, updates the database schema to the metadata, and only then
 * stores the pair in the cache. Each instance keeps its own reference to the pair, so other
 * instances see a Reload only after their own Init or Reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Sydaza.InDbs;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Приложение: папка под ObnoDexInstallPath, в которой Meta/_db_info.xml содержит его id.
	/// Настройки и метаданные кешируются по паре (корневая папка, id); Reload() читает их заново
	/// и дополняет базу данных недостающими таблицами и полями.
	/// </summary>
	public partial class DataApplication
	{
		/// <summary>
		/// Pairs settings and metadata so that both are replaced together through one reference.
		/// </summary>
		private sealed class Loaded
		{
			public ApplicationSettings Settings;
			public ApplicationMetadata Metadata;
		}

		/// <summary>
		/// Keys differing only in case share one entry. Every access is made under a lock on this
		/// dictionary.
		/// </summary>
		private static readonly Dictionary<string, Loaded> FCache = new Dictionary<string, Loaded>(StringComparer.OrdinalIgnoreCase);

		private string FId;
		private string FCentralServerAddress;
		private Loaded FLoaded;

		public DataApplication(string appId) : this(appId, null)
		{
		}

		public DataApplication(string appId, string centralServerAddress)
		{
			Init(appId, centralServerAddress);
		}

		public void Init(string appId, string server)
		{
			FId = appId;
			FCentralServerAddress = server;
			lock (FCache)
			{
				// On a hit, FLoaded receives the cached pair; on a miss, Load fills both FLoaded
				// and the cache.
				if (!FCache.TryGetValue(CacheKey, out FLoaded))
					Load();
			}
		}

		/// <summary>Корневая папка приложений: переменная окружения OBNODEX_ROOT.</summary>
		public static string ObnoDexInstallPath
		{
			// A missing variable gives an empty path. FindRootFolder then finds no folder and
			// throws.
			get { return Environment.GetEnvironmentVariable("OBNODEX_ROOT") ?? ""; }
		}

		public string Id
		{
			get { return FId; }
		}

		public string CentralServerAddress
		{
			get { return FCentralServerAddress; }
		}

		public ApplicationSettings Settings
		{
			get { return FLoaded.Settings; }
		}

		public ApplicationMetadata Metadata
		{
			get { return FLoaded.Metadata; }
		}

		public bool IsDbLoginPasswordEncrypted
		{
			get { return Settings.DbConfig.IsPasswordEncrypted; }
		}

		public void Reload()
		{
			lock (FCache)
				Load();
		}

		/// <summary>Шифрует пароль БД в Meta/_db_info.xml (password[@encrypted='true']); действует после Reload().</summary>
		public void EncryptDbLoginPassword()
		{
			string fileName = DbInfoFileName(Settings.RootFolder);
			XmlDocument dbInfo = XmlUtils.LoadDocument(fileName);
			XmlElement password = (XmlElement)dbInfo.DocumentElement.SelectSingleNode("password");
			// Nothing changes when the element is missing, empty or already marked encrypted, so
			// repeated calls never encrypt twice.
			if (password == null || password.InnerText == "" || password.GetAttribute("encrypted") == "true")
				return;
			password.InnerText = ApplicationDbConfig.Encrypt(password.InnerText);
			password.SetAttribute("encrypted", "true");
			dbInfo.Save(fileName);
		}

		/// <summary>Новое открытое соединение с базой данных приложения (для сессии; закрывает вызывающий).</summary>
		internal InDbDatabase OpenDatabase()
		{
			return new InDbDatabase(Settings.DbConfig.GetConnectionString(Settings.RootFolder));
		}

		private string CacheKey
		{
			// An empty install path resolves against the current directory, for example
			// /srv/apps|Shop.
			get { return Path.GetFullPath(ObnoDexInstallPath == "" ? "." : ObnoDexInstallPath) + "|" + FId; }
		}

		private static string DbInfoFileName(string rootFolder)
		{
			return Path.Combine(rootFolder, "Meta", "_db_info.xml");
		}

		private void Load()
		{
			string rootFolder = FindRootFolder(FId);
			XmlDocument dbInfo = XmlUtils.LoadDocument(DbInfoFileName(rootFolder));
			Loaded loaded = new Loaded();
			loaded.Settings = new ApplicationSettings(FId, rootFolder, dbInfo);
			loaded.Metadata = new ApplicationMetadata(MetadataLoader.Load(rootFolder, dbInfo));
			// FLoaded must be set before OpenDatabase, which reads Settings through it.
			FLoaded = loaded;
			using (InDbDatabase db = OpenDatabase())
				DatabaseBuilder.Update(db, loaded.Metadata);
			FCache[CacheKey] = loaded;
		}

		private static string FindRootFolder(string appId)
		{
			string root = ObnoDexInstallPath;
			// Only direct subfolders are searched and folders without _db_info.xml are skipped.
			// The first folder whose id matches, ignoring case, is returned.
			if (Directory.Exists(root))
				foreach (string folder in Directory.GetDirectories(root))
				{
					string fileName = DbInfoFileName(folder);
					if (File.Exists(fileName) && string.Equals(XmlUtils.GetChildText(XmlUtils.LoadDocument(fileName).DocumentElement, "id", null), appId, StringComparison.OrdinalIgnoreCase))
						return folder;
				}
			throw new Exception(string.Format("Приложение \"{0}\" не найдено в папке \"{1}\".", appId, root));
		}
	}
}
