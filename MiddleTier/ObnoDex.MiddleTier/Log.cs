/*
 * Writes request log entries as XML files in Log/MiddleTier/Successful or Log/MiddleTier/Failed.
 * These folders sit under the application's root folder, or under the install path when no
 * application is given. A named mutex, created lazily under a process-wide lock, makes writers in
 * different processes take turns, so two of them cannot pick the same file name. The saved path is
 * returned, or null if anything inside the write fails.
 */
using System;
using System.Xml;
using Sydaza;
using Sydaza.ObnoDex.Runtime;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Net.Mail;
using System.Xml.XPath;

namespace ObnoDex.MiddleTier
{
	internal class Log
	{
		private static readonly object FSync = new object();

#pragma warning disable 0612
		private static Mutex FInterprocessLogSync;
		/// <summary>
		/// The lock ensures that only the first caller creates the mutex. Access rules are set only
		/// when this process created it, and they are skipped where the platform does not support
		/// them.
		/// </summary>
		private static Mutex InterprocessLogSync
		{
			get
			{
				lock (FSync)
				{
					if (FInterprocessLogSync == null)
					{
						bool createdNew;
						FInterprocessLogSync = new Mutex(false, "ObnoDex.MiddleTier.Log", out createdNew);
						if (createdNew)
						{
							MutexSecurity mutexSecurity = new MutexSecurity();
							MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier("S-1-1-0"), MutexRights.FullControl, AccessControlType.Allow);
							mutexSecurity.AddAccessRule(rule);
							try { FInterprocessLogSync.SetAccessControl(mutexSecurity); } catch (PlatformNotSupportedException) { }
						}
					}
					return FInterprocessLogSync;
				}
			}
		}
#pragma warning restore 0612

		/// <summary>
		/// The mutex is taken before the try block and released in finally. Any error in between,
		/// including a failed save, returns null instead of throwing.
		/// </summary>
		private static string LogToDirectory(DataApplication application, XmlDocument logEntry, DateTime logTime, string directoryRelativePath)
		{
			string directoryPath = application != null ? application.Settings.RootFolder : DataApplication.ObnoDexInstallPath;
			directoryPath = Path.Combine(Path.Combine(directoryPath, "Log", "MiddleTier"), directoryRelativePath);

			InterprocessLogSync.WaitOne();
			try
			{
				if (!Directory.Exists(directoryPath))
					Directory.CreateDirectory(directoryPath);

				// Files are named after the log time to the second. If "name.xml" exists, the loop
				// tries "name (1).xml", then "name (2).xml", and so on.
				string filePathWithoutIndex = Path.Combine(directoryPath, logTime.ToString("yyyy-MM-dd HH-mm-ss"));
				string filePath = filePathWithoutIndex + ".xml";
				int index = 1;

				while (File.Exists(filePath))
				{
					filePath = filePathWithoutIndex + " (" + index + ").xml";
					++index;
				}

				logEntry.Save(filePath);

				return filePath;
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				InterprocessLogSync.ReleaseMutex();
			}
		}

		public static string LogSuccessfulRequest(DataApplication application, XmlDocument logEntry, DateTime logTime)
		{
			return LogToDirectory(application, logEntry, logTime, "Successful");
		}

		public static string LogFailedRequest(DataApplication application, XmlDocument logEntry, DateTime logTime)
		{
			return LogToDirectory(application, logEntry, logTime, "Failed");
		}
	}
}
