/*
 * Tests the server configurator against a fresh sample copy under OBNODEX_ROOT. ListLog records
 * each log call as a line, marking sections with "== " and errors with "x " and counting the
 * errors, so tests can check message text, order and error count. Configurator's non-public static
 * application search is called through reflection with a list of requested ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ObnoDex.ServerConfigurator;
using Xunit;

namespace ObnoDex.Tests
{
    // 010's configurator: the application folders it finds under OBNODEX_ROOT, and Configure on this (non-Windows) OS.
    public class ServerConfiguratorTests
    {
        private class ListLog : ILog
        {
            public readonly List<string> Lines = new List<string>();
            public int ErrorCount { get; private set; }
            public void Section(string title) { Lines.Add("== " + title); }
            public void InformationLine(string text) { Lines.Add(text); }
            public void WarningLine(string text) { Lines.Add(text); }
            /// <summary>
            /// Only ErrorLine raises ErrorCount, so warnings and information lines never count as
            /// errors.
            /// </summary>
            public void ErrorLine(string text) { ErrorCount++; Lines.Add("x " + text); }
        }

        private static List<ObnodexApp> GetObnoDexApps(params string[] ids)
        {
            // If the method is renamed, GetMethod returns null and the call fails; a changed
            // parameter list makes Invoke throw.
            MethodInfo method = typeof(Configurator).GetMethod("GetObnoDexApps", BindingFlags.NonPublic | BindingFlags.Static);
            return (List<ObnodexApp>)method.Invoke(null, new object[] { ids.ToList() });
        }

        [Fact]
        public void FindsEnqueuedAppFolders()
        {
            string folder = SampleApp.Copy();
            string configFileName = Path.Combine(folder, "Meta", "_config.xml");
            File.WriteAllText(configFileName, File.ReadAllText(configFileName).Replace("<app-path>sample</app-path>", "<app-path>web-sample</app-path>"));
            // A folder without an application config sits beside the copy, and the search leaves
            // it out of the result.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(folder), "shared"));
            // Ids match case-insensitively, since SAMPLE finds the folder, and an id with no
            // folder is dropped without error.
            ObnodexApp app = Assert.Single(GetObnoDexApps("other", "SAMPLE"));
            Assert.Equal(new[] { "sample", "web-sample", folder }, new[] { app.AppId, app.IisAppName, app.FolderPath });
            Assert.Empty(GetObnoDexApps("other"));
            // Without app-path the iis application is named after the id, as DataApplication's Url.
            File.WriteAllText(configFileName, "<config/>");
            // Once app-path is removed, the IIS application name falls back to the id.
            Assert.Equal("sample", new ObnodexApp(folder).IisAppName);
        }

        [Fact]
        public void ConfigureStopsAtUnsupportedOs()
        {
            SampleApp.Copy();
            Assert.Equal(OsVersion.Unsupported, OsDetection.GetOsVersion());
            ListLog log = new ListLog();
            Configurator.Configure(new List<string> { "sample" }, log, false);
            Assert.Contains("Служба w3svc не найдена", log.Lines);
            Assert.Contains("x Текущая версия Windows не поддерживается. Требуется операционная система Windows 2000/XP/2003/Vista/2008/7", log.Lines);
            Assert.DoesNotContain("== Получение списка приложений ИнМеты", log.Lines);
            // The three errors include the final failure line checked next, which must be the last
            // line logged.
            Assert.Equal(3, log.ErrorCount);
            Assert.StartsWith("x Не удалось сконфигурировать среду.", log.Lines.Last());
        }
    }
}
