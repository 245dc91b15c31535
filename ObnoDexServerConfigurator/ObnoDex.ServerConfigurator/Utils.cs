/*
 * Static helpers for the server configurator: service control, file and version checks, running
 * external tools, IIS metabase edits through ADSI, and web.config edits. Failures are handled two
 * ways. Service control writes errors to the ILog and carries on. Missing metabase objects, failed
 * registration and other errors throw. Metabase edits are committed one entry at a time. Callers
 * own the DirectoryEntry objects they receive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.ServerConfigurator
{
  /// <summary>Службы, реестр, regsvr32, aspnet_regiis и метабаза IIS (ADSI, IIS://localhost/W3SVC) для Configurator.</summary>
  public static class Utils
  {
    /// <summary>
    /// The metabase path of the local web service. Appending "/1/Root" addresses the root of the
    /// site with id 1.
    /// </summary>
    private const string IisRoot = "IIS://localhost/W3SVC";

    [DllImport("kernel32.dll")]
    public static extern int GetSystemDefaultLCID();

    public static void StopService(ILog log, string serviceName)
    {
      ControlService(log, serviceName, false);
    }

    public static void StartService(ILog log, string serviceName)
    {
      ControlService(log, serviceName, true);
    }

    // Отсутствующую службу пропускает; ошибку управления службой пишет в журнал, не прерывая конфигурирование.
    private static void ControlService(ILog log, string serviceName, bool start)
    {
      // FindService keeps only the matching controller. The rest are disposed there, so this
      // method disposes only the one it gets.
      ServiceController service = FindService(serviceName);
      if (service == null)
      {
        log.InformationLine(string.Format("Служба {0} не найдена", serviceName));
        return;
      }
      using (service)
      {
        try
        {
          log.InformationLine((start ? "Запуск службы " : "Остановка службы ") + serviceName);
          // A command is sent only when the service is not already in the target state. The wait
          // below still runs and returns at once if that state is already reached.
          if (start && service.Status != ServiceControllerStatus.Running)
          {
            service.Start();
          }
          else if (!start && service.Status != ServiceControllerStatus.Stopped)
          {
            service.Stop();
          }
          // Waits up to two minutes. If the deadline passes, WaitForStatus throws, and the
          // exception is logged below like any other failure.
          service.WaitForStatus(start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
        }
        catch (Exception e)
        {
          // Per ILog, each ErrorLine adds to ErrorCount, so callers can detect the failure after
          // configuration carries on.
          log.ErrorLine(e.Message);
        }
      }
    }

    private static ServiceController FindService(string serviceName)
    {
      ServiceController[] services;
      try
      {
        // Mono outside Windows throws NotImplementedException here, which the catch below turns
        // into "not found".
        services = ServiceController.GetServices();
      }
      catch (NotImplementedException)
      {
        // Mono вне Windows: служб Windows нет.
        return null;
      }
      // Names are matched case-insensitively and the first match wins.
      ServiceController result = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
      // The result is excluded by reference, so only the unused controllers are disposed.
      foreach (ServiceController service in services.Where(s => s != result))
      {
        service.Dispose();
      }
      return result;
    }

    /// <summary>Версия ИнМеты - версия файла ServerRuntime\ObnoDex.dll.</summary>
    public static bool IsObnoDex1995OrHigherInstalled()
    {
      // The file's absence means not installed, not an error.
      string fileName = Path.Combine(Path.Combine(GetObnoDexRootFolderPath(), "ServerRuntime"), "ObnoDex.dll");
      if (!File.Exists(fileName))
      {
        return false;
      }
      FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileName);
      // Only major and minor are compared. Version 2.0 passes, 1.995 passes, and 1.994 fails.
      return new Version(info.FileMajorPart, info.FileMinorPart) >= new Version(1, 995);
    }

    /// <summary>Регистрирует COM библиотеку (regsvr32 /s); отсутствующий файл пропускает.</summary>
    public static void RegSvr32(string dllPath)
    {
      // A missing file is skipped. When the file exists, a nonzero exit code from regsvr32 throws.
      if (File.Exists(dllPath) && Run("regsvr32.exe", "/s \"" + dllPath + "\"") != 0)
      {
        throw new Exception("Не удалось зарегистрировать " + dllPath);
      }
    }

    /// <summary>Регистрирует в IIS Asp.Net 4 (aspnet_regiis -i); false, если aspnet_regiis нет или он вернул ошибку.</summary>
    public static bool TryAspNetRegIis()
    {
      // On a 64-bit OS the 64-bit Framework folder is used.
      string frameworkFolder = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
      string fileName = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "Microsoft.NET", frameworkFolder, "v4.0.30319", "aspnet_regiis.exe");
      // A missing tool returns false without running anything.
      return File.Exists(fileName) && Run(fileName, "-i") == 0;
    }

    private static int Run(string fileName, string arguments)
    {
      // The tool runs without the shell and with no window, and the call blocks until it exits,
      // with no timeout.
      using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) {UseShellExecute = false, CreateNoWindow = true}))
      {
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    /// <summary>Корневой каталог ИнМеты: приложения, shared, ServerRuntime (DataApplication.ObnoDexInstallPath).</summary>
    public static string GetObnoDexRootFolderPath()
    {
      return DataApplication.ObnoDexInstallPath;
    }

    public static bool IsObnoDexFolderPath(string folderPath)
    {
      // A folder counts as an application if it has Meta\_db_info.xml, the file ObnodexApp reads
      // its id from.
      return File.Exists(Path.Combine(Path.Combine(folderPath, "Meta"), "_db_info.xml"));
    }

    /// <summary>Стоит ли приложение в списке конфигурируемых; идентификаторы сравниваются без учёта регистра, как у DataApplication.</summary>
    public static bool IsApplicationEnqueued(List<string> enqueuedApplicationIds, string appId)
    {
      return enqueuedApplicationIds.Any(id => string.Equals(id, appId, StringComparison.OrdinalIgnoreCase));
    }

    public static void ClearFileReadonlyAttr(string fileName)
    {
      if (File.Exists(fileName))
      {
        // Clears only the ReadOnly bit and keeps the other attributes. A missing file is skipped.
        File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
      }
    }

    public static bool IsOs64Bit()
    {
      return Environment.Is64BitOperatingSystem;
    }

    public static DirectoryEntry NeedLocalhostWebServer()
    {
      return NeedDirectoryEntry(IisRoot);
    }

    public static DirectoryEntry NeedDefaultWebSiteRoot()
    {
      return NeedDirectoryEntry(IisRoot + "/1/Root");
    }

    private static DirectoryEntry NeedDirectoryEntry(string path)
    {
      // Checked before construction, so a missing path fails here with a message that names it.
      if (!DirectoryEntry.Exists(path))
      {
        throw new Exception("Не найден объект метабазы IIS " + path);
      }
      return new DirectoryEntry(path);
    }

    public static DirectoryEntry GetDirectoryEntryChild(DirectoryEntry parent, string name)
    {
      // Child names are compared case-insensitively. The result is null when no child matches.
      return parent.Children.Cast<DirectoryEntry>().FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static DirectoryEntry NeedDirectoryEntryChild(DirectoryEntry parent, string name)
    {
      DirectoryEntry child = GetDirectoryEntryChild(parent, name);
      if (child == null)
      {
        throw new Exception(string.Format("Не найден объект метабазы IIS {0}/{1}", parent.Path, name));
      }
      return child;
    }

    public static void SetIisDirectoryEntryParam<T>(ILog log, DirectoryEntry entry, string caption, string propertyName, T value)
    {
      log.InformationLine(caption);
      // Each call commits immediately, so a later failure leaves the earlier settings applied.
      entry.Properties[propertyName].Value = value;
      entry.CommitChanges();
    }

    /// <summary>Виртуальный каталог shared (общие страницы ИнМеты, каталог &lt;корень&gt;\shared).</summary>
    public static void EnsureObnodexSharedIisVirtualDir(ILog log, DirectoryEntry parent)
    {
      EnsureVirtualDir(log, parent, "shared", Path.Combine(GetObnoDexRootFolderPath(), "shared"));
    }

    /// <summary>Виртуальный каталог Attachments приложения (Web\Attachments).</summary>
    public static void EnsureAttachmentsIisVirtualDir(ILog log, DirectoryEntry webApp, ObnodexApp app)
    {
      EnsureVirtualDir(log, webApp, "Attachments", app.AttachmentsFolderPath);
    }

    private static void EnsureVirtualDir(ILog log, DirectoryEntry parent, string name, string folderPath)
    {
      // An existing directory is reused and only created when missing.
      DirectoryEntry dir = GetDirectoryEntryChild(parent, name);
      if (dir == null)
      {
        log.InformationLine(string.Format("Создание виртуального каталога {0} ({1})", name, folderPath));
        dir = parent.Children.Add(name, "IIsWebVirtualDir");
      }
      // Path and AccessRead are written on every run, so a repeated run brings an existing
      // directory back to these values.
      dir.Properties["Path"].Value = folderPath;
      dir.Properties["AccessRead"].Value = true;
      dir.CommitChanges();
      // Disposed after commit because the entry is created here and not returned.
      dir.Dispose();
    }

    /// <summary>Приложение ИнМеты, чей веб-каталог (Web) - путь виртуального каталога iis, если оно стоит в списке; иначе null.</summary>
    public static ObnodexApp TryGetObnodexAppFromObnoDexWebVirtualDir(List<string> enqueuedApplicationIds, DirectoryEntry virtualDir)
    {
      // Applications and other non-virtual-directory entries are not considered.
      if (virtualDir.SchemaClassName != "IIsWebVirtualDir")
      {
        return null;
      }
      // The trailing slash is trimmed so GetDirectoryName returns the parent of the Web folder.
      // For example, "C:\Apps\Sales\Web\" becomes "C:\Apps\Sales". A drive root gives null.
      string appFolderPath = Path.GetDirectoryName(((string) virtualDir.Properties["Path"].Value).TrimEnd('\\', '/'));
      if (appFolderPath == null || !IsObnoDexFolderPath(appFolderPath))
      {
        return null;
      }
      // The application's metadata files are read before the queue check, so a broken file throws
      // even for an application that is not queued.
      var app = new ObnodexApp(appFolderPath);
      return IsApplicationEnqueued(enqueuedApplicationIds, app.AppId) ? app : null;
    }

    /// <summary>Встроенная аутентификация Windows: ИнМета узнаёт пользователя по его учётной записи.</summary>
    public static void SetIisDirectoryAuthentication(ILog log, DirectoryEntry webApp)
    {
      // Anonymous access is switched off before Windows authentication is switched on. Each
      // setting is committed on its own.
      SetIisDirectoryEntryParam(log, webApp, "Анонимный доступ выкл", "AuthAnonymous", false);
      SetIisDirectoryEntryParam(log, webApp, "Встроенная аутентификация Windows вкл", "AuthNTLM", true);
    }

    /// <summary>globalization requestEncoding/responseEncoding="windows-1251" в web.config каталога приложения.</summary>
    public static void SetAspNetRequestAndResponseEncodingWindows1251(ILog log, DirectoryEntry webApp)
    {
      log.InformationLine("Кодировка запросов и ответов Asp.Net windows-1251");
      // web.config lives in the physical folder the metabase entry points to.
      string fileName = Path.Combine((string) webApp.Properties["Path"].Value, "web.config");
      // An existing file is loaded so its other settings are kept. Otherwise a new document with a
      // configuration root is created.
      XmlDocument document = File.Exists(fileName) ? XmlUtils.LoadDocument(fileName) : XmlUtils.CreateDocument("configuration");
      XmlElement globalization = EnsureChild(EnsureChild(document.DocumentElement, "system.web"), "globalization");
      globalization.SetAttribute("requestEncoding", "windows-1251");
      globalization.SetAttribute("responseEncoding", "windows-1251");
      // Clearing the read-only flag lets Save overwrite a file that is marked read-only.
      ClearFileReadonlyAttr(fileName);
      document.Save(fileName);
    }

    private static XmlElement EnsureChild(XmlElement parent, string name)
    {
      // Returns the first existing child with that name, or appends a new one. Repeated runs
      // therefore do not duplicate system.web or globalization.
      return (XmlElement) parent.SelectSingleNode(name) ?? (XmlElement) parent.AppendChild(parent.OwnerDocument.CreateElement(name));
    }
  }
}
