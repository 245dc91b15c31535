using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Подключение к БД из Meta/_db_info.xml: db-info/{id, driver, connection-string, login, password[@encrypted]}.
	/// Parameters: "connection-string", "login", "login-password" (пароль как записан в файле).
	/// </summary>
	public class ApplicationDbConfig
	{
		private static readonly byte[] FKey = Encoding.ASCII.GetBytes("ObnoDex.DbLoginPasswordKey.2026!");

		internal ApplicationDbConfig(XmlNode dbInfo)
		{
			DriverName = XmlUtils.GetChildText(dbInfo, "driver", "sqlite");
			Parameters["connection-string"] = XmlUtils.GetChildText(dbInfo, "connection-string", "");
			Parameters["login"] = XmlUtils.GetChildText(dbInfo, "login", "");
			Parameters["login-password"] = XmlUtils.GetChildText(dbInfo, "password", "");
			IsPasswordEncrypted = dbInfo.SelectSingleNode("password[@encrypted='true']") != null;
		}

		public string DriverName { get; }
		public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
		internal bool IsPasswordEncrypted { get; }

		/// <summary>
		/// Строка подключения SQLite: Data Source относительно папки приложения. Логин и пароль в неё не входят:
		/// SQLite из поставки Debian не умеет шифровать базу (нет sqlite3_key).
		/// </summary>
		internal string GetConnectionString(string rootFolder)
		{
			var builder = new System.Data.Common.DbConnectionStringBuilder();
			builder.ConnectionString = Parameters["connection-string"];
			object dataSource;
			builder["Data Source"] = Path.Combine(rootFolder, builder.TryGetValue("Data Source", out dataSource) ? (string)dataSource : "data.db");
			return builder.ConnectionString;
		}

		/// <summary>Шифрует пароль: AES с ключом платформы, текст в Base64 (расшифровывается тем же ключом).</summary>
		internal static string Encrypt(string text)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = FKey;
				aes.IV = new byte[16];
				byte[] data = Encoding.UTF8.GetBytes(text);
				using (ICryptoTransform transform = aes.CreateEncryptor())
					return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
			}
		}
	}
}
