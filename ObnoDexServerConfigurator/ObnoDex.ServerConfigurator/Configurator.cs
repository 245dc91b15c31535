/*
 * Prepares a Windows server to host ObnoDex web applications. Configure is the entry point: it
 * stops the related services, runs prerequisite checks, registers COM libraries, configures each
 * selected ObnoDex application folder and then the IIS metabase, and finally restarts the
 * services. A check or step that throws ends the rest of the run through Configure's catch, and
 * services are restarted either way. The step methods share no state beyond the ILog they write to
 * and the IIS and Utils helpers they call.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;

namespace ObnoDex.ServerConfigurator
{
  public class Configurator
  {
    /// <summary>
    /// Only applications whose ids pass Utils.IsApplicationEnqueued against enqueuedApplicationIds
    /// are configured, both as folders and as IIS virtual directories. x64Mode only matters on IIS
    /// 7 or later on a 64-bit OS.
    /// </summary>
    public static void Configure(List<string> enqueuedApplicationIds, ILog log, bool x64Mode)
    {
      // Any exception here stops the remaining checks and steps. Per-application failures are
      // caught deeper, in ConfigureObnoDexApps, so one broken application does not stop the others
      // or the IIS configuration.
      try
      {
        log.Section("Остановка сервисов");
        Utils.StopService(log, "inmetaserver");
        Utils.StopService(log, "iisadmin");
        Utils.StopService(log, "w3svc");

        log.Section("Проверка обязательных условий");
        CheckIsOsVersionSupported(log);
        CheckRegionalSettingsIsRussian(log);
        CheckNetFrameworkVersion(log);
        CheckIsIisInstalled(log);
        CheckIsAspInstalled(log);
        CheckIsAspNetInstalled(log);

        RegisterSystemLibraries(log);
        ConfigureObnoDexApps(enqueuedApplicationIds, log);
        ConfigureIis(enqueuedApplicationIds, log, x64Mode);
        log.InformationLine("Проверка завершена");
      }
      catch (Exception e)
      {
        log.ErrorLine(e.Message);
        log.ErrorLine(e.ToString());
      }
      // Runs after the try/catch, so services are restarted even after a failed check. They start
      // in the reverse of the order they were stopped.
      log.Section("Запуск сервисов");
      Utils.StartService(log, "w3svc");
      Utils.StartService(log, "iisadmin");
      Utils.StartService(log, "inmetaserver");
      log.InformationLine("");
      // The final message depends only on log.ErrorCount. Errors logged by the per-application
      // catch in ConfigureObnoDexApps are reported here too, even though the run went on.
      if (log.ErrorCount == 0)
      {
        log.WarningLine("Конфигурирование успешно завершено.");
      }
      else
      {
        log.ErrorLine("Не удалось сконфигурировать среду. Необходимо исправить ошибку и запустить конфигуратор еще раз.");
      }
    }
        
    /// <summary>
    /// Turns a failed condition into a plain Exception carrying the message, which Configure's
    /// catch logs before aborting the remaining steps.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
      if (!condition)
      {
        throw new Exception(message);
      }
    }

    private static void CheckIsOsVersionSupported(ILog log)
    {
      log.InformationLine("Проверка версии операционной системы");
      Assert(OsDetection.GetOsVersion() != OsVersion.Unsupported, "Текущая версия Windows не поддерживается. Требуется операционная система Windows 2000/XP/2003/Vista/2008/7");
    }

    private static void CheckRegionalSettingsIsRussian(ILog log)
    {
      log.InformationLine("Проверка региональных настроек языка для приложений, не поддерживающих unicode");
      // Requires the system default LCID to be 1049, the locale the message calls Russian regional
      // settings.
      Assert(Utils.GetSystemDefaultLCID() == 1049, "Требуются русские региональные настройки");
    }

    private static void CheckNetFrameworkVersion(ILog log)
    {
      log.InformationLine("Проверка версии .Net Framework");
    }

    private static void CheckIsIisInstalled(ILog log)
    {
      log.InformationLine("Проверка наличия установленного IIS");
      IisVersion version;
      // Only the success of the lookup is checked; the detected version itself is not used here.
      Assert(IisDetection.TryGetIisVersion(out version), "Iis не установлен");
    }

    private static void CheckIsAspInstalled(ILog log)
    {
      log.InformationLine("Проверка наличия установленного Asp");
      if (!IisDetection.IsAspRegistered())
      {
        throw new Exception("Asp не установлен");
      }
    }

    private static void CheckIsAspNetInstalled(ILog log)
    {
      log.InformationLine("Проверка наличия установленного Asp.Net");
      // Checks the ASP.NET registration for Framework 4 specifically, matching the v4.0 runtime
      // later assigned to the application pool and script maps.
      Assert(IisDetection.IsAspNetRegistered(IisDetection.FrameworkVersion.Fx40), "Asp.Net Framework 4 не установлен");
    }

    private static void CheckIsObnoDex1995OrHigherInstalled(ILog log)
    {
      log.InformationLine("Проверка установки ИнМеты");
      Assert(Utils.IsObnoDex1995OrHigherInstalled(), "Требуется система 'ИнМета' версии 1.995 или выше");
    }

    private static void RegisterSystemLibraries(ILog log)
    {
      log.InformationLine("Регистрация Com библиотек");
      // System libraries are registered from %WinDir%\system32. ObnoDex libraries are registered
      // from the ServerRuntime subfolder of the ObnoDex root, in array order.
      var systemLibraries = new[] {"msxml.dll", "msxml2.dll", "msxml3.dll", "msxml4.dll", "msxml6.dll", "scrrun.dll", "msscript.ocx"};
      var obnodexLibraries = new[] {"InDBX.dll", "ObnoDexUtils.dll", "ObnoDexSR.dll", "ObnoDex.dll", "ObnoDexSQ.dll"};
      string system32Folder = Path.Combine(Environment.ExpandEnvironmentVariables("%WinDir%"), "system32");
      foreach (string systemLibrary in systemLibraries)
      {
        string ocxPath = Path.Combine(system32Folder, systemLibrary);
        Utils.RegSvr32(ocxPath);
      }
      foreach (string obnodexLibrary in obnodexLibraries)
      {
        string obnodexFolder = Utils.GetObnoDexRootFolderPath();
        string ocxPath = Path.Combine(obnodexFolder, "ServerRuntime\\" + obnodexLibrary);
        Utils.RegSvr32(ocxPath);
      }
    }

    /// <summary>
    /// Scans the immediate subfolders of the ObnoDex root and keeps those Utils recognises as
    /// application folders. Each new folder is compared for a duplicate AppId or IisAppName only
    /// against applications already kept, and those are only the enqueued ones. For example, if two
    /// enqueued folders share AppId "crm", the second one throws. That exception is not caught in
    /// ConfigureObnoDexApps, so it reaches Configure and IIS configuration is skipped.
    /// </summary>
    private static List<ObnodexApp> GetObnoDexApps(List<string> enqueuedApplicationIds)
    {
      var obnodexApps = new List<ObnodexApp>();
      string root = Utils.GetObnoDexRootFolderPath();
      foreach (string appRoot in Directory.GetDirectories(root))
      {
        if (Utils.IsObnoDexFolderPath(appRoot))
        {
          var newObnodexApp = new ObnodexApp(appRoot);
          foreach (ObnodexApp obnodexApp in obnodexApps)
          {
            if (obnodexApp.AppId.Equals(newObnodexApp.AppId))
            {
              throw new Exception(string.Format("Идентификатор приложения инметы {0} (каталог {1})  совпадает с идентификатором приложения инметы {0} (каталог {2}).\r\nВозможно, данная ситуация возникла из-за создания копии приложения.\r\nДля решения проблемы необходимо либо убрать одно из приложений из каталога obnodex, либо изменить в одном из приложений идентификатор приложения.\r\nИдентификатор приложения задается в файле 'Meta\\_db_info.xml' в элементе id.\r\n", newObnodexApp.AppId, newObnodexApp.FolderPath, obnodexApp.FolderPath));
            }
            if (obnodexApp.IisAppName.Equals(newObnodexApp.IisAppName))
            {
              throw new Exception(string.Format("Имя приложения iis {0} в приложении инметы {1} (каталог {2})  совпадает с именем приложения iis {0} в приложении инметы {3} (каталог {4}).\r\nДля решения проблемы необходимо в одном из приложений инметы изменить имя приложения iis.\r\nИмя приложения iis задается в файле 'Meta\\_config.xml' в элементе config/app-path.\r\n", newObnodexApp.IisAppName, newObnodexApp.AppId, newObnodexApp.FolderPath, obnodexApp.AppId, obnodexApp.FolderPath));
            }
          }
          // The duplicate checks above run before the enqueue filter, but only against the
          // filtered list.
          if (Utils.IsApplicationEnqueued(enqueuedApplicationIds, newObnodexApp.AppId))
          {
            obnodexApps.Add(newObnodexApp);
          }
        }
      }
      return obnodexApps;
    }

    private static void ConfigureObnoDexApps(List<string> enqueuedApplicationIds, ILog log)
    {
      log.Section("Получение списка приложений ИнМеты");
      List<ObnodexApp> obnodexApps = GetObnoDexApps(enqueuedApplicationIds);
      // Done once before the loop, so every application's configuration can write to the shared
      // web.config.
      Utils.ClearFileReadonlyAttr(Path.Combine(Utils.GetObnoDexRootFolderPath(), "shared\\web.config"));
      foreach (ObnodexApp obnodexApp in obnodexApps)
      {
        try
        {
          // Each application is wrapped in its own try/catch, so a failure is logged and the loop
          // moves on to the next one.
          obnodexApp.Configure(log);
        }
        catch (Exception e)
        {
          log.ErrorLine(e.Message);
          log.ErrorLine(e.ToString());
        }
      }
    }

    private static void ConfigureIis(List<string> enqueuedApplicationIds, ILog log, bool x64Mode)
    {
      log.Section("Настройка IIS");
      RegisterIisAspNet(log);
      DirectoryEntry localhostWebsite = Utils.NeedDefaultWebSiteRoot();
      // On IIS 6 and later, the pool must exist before ConfigureIisObnoDexApp assigns applications
      // to it by name. IIS 5 isolation mode is also switched off on the local web server.
      if (IisDetection.NeedIisMajorVersion() >= 6)
      {
        EnsureObnoDexAppPool(log, x64Mode);
        Utils.SetIisDirectoryEntryParam(log, Utils.NeedLocalhostWebServer(), "Выключение режима совместимости с iis 5", "IIs5IsolationModeEnabled", false);
      }
      Utils.EnsureObnodexSharedIisVirtualDir(log, localhostWebsite);
      // Every child of the default website is offered to
      // Utils.TryGetObnodexAppFromObnoDexWebVirtualDir. Only those it maps to an enqueued ObnoDex
      // application, returning non-null, are configured.
      foreach (DirectoryEntry app in localhostWebsite.Children)
      {
        ObnodexApp obnodexApp = Utils.TryGetObnodexAppFromObnoDexWebVirtualDir(enqueuedApplicationIds, app);
        if (obnodexApp != null)
        {
          ConfigureIisObnoDexApp(log, app, obnodexApp);
        }
      }
    }

    private static void RegisterIisAspNet(ILog log)
    {
      log.InformationLine("Регистрация четвертого фреймворка");
      Utils.TryAspNetRegIis();
    }

    private static void EnsureObnoDexAppPool(ILog log, bool x64Mode)
    {
      log.InformationLine("Проверка наличия/создание пула для приложений ИнМеты");
      DirectoryEntry localhostWebsite = Utils.NeedLocalhostWebServer();
      DirectoryEntry appPools = Utils.NeedDirectoryEntryChild(localhostWebsite, "apppools");
      DirectoryEntry obnodexAppPool = Utils.GetDirectoryEntryChild(appPools, "ObnoDexAppPool");
      // A missing pool is created and committed first, so the property settings that follow apply
      // to an existing metabase entry.
      if (obnodexAppPool == null)
      {
        obnodexAppPool = appPools.Children.Add("ObnoDexAppPool", "IIsApplicationPool");
        obnodexAppPool.CommitChanges();
      }
      // Identity type 2 is written with the label NetworkService. On IIS 7 and later, pipeline
      // mode 1 is written with the label classic mode.
      Utils.SetIisDirectoryEntryParam<int>(log, obnodexAppPool, "Аутентификация: NetworkService", "AppPoolIdentityType", 2);
      if (IisDetection.NeedIisMajorVersion() >= 7)
      {
        Utils.SetIisDirectoryEntryParam<int>(log, obnodexAppPool, "'Классический' режим управляемого контейнера", "ManagedPipelineMode", 1);
        if (Utils.IsOs64Bit())
        {
          // 32-bit applications are allowed exactly when x64Mode is false. For example, x64Mode
          // false on a 64-bit OS sets Enable32BitAppOnWin64 to true.
          Utils.SetIisDirectoryEntryParam<bool>(log, obnodexAppPool, "Разрешение выполнения 32 битных приложений", "Enable32BitAppOnWin64", !x64Mode);
        }
      }
      
      if (IisDetection.NeedIisMajorVersion() >= 7)
      {
        // The runtime version is set through Microsoft.Web.Administration rather than
        // DirectoryEntry. The pool is looked up by the same name it was created under above.
        using (var mgr = new Microsoft.Web.Administration.ServerManager())
        {
          var appPool = mgr.ApplicationPools["ObnoDexAppPool"];
          appPool.ManagedRuntimeVersion = "v4.0";
          mgr.CommitChanges();
        }
      }
    }

    /// <summary>
    /// Settings are applied to this application's virtual directory: shared and attachments
    /// subdirectories, ASP parent paths, read and script access, and authentication. On IIS 6 and
    /// later it also gets pool membership, MTA execution, Passport off and the ASP buffering limit.
    /// ASP.NET encoding is set to windows-1251 last.
    /// </summary>
    private static void ConfigureIisObnoDexApp(ILog log,  DirectoryEntry obnodexWebApp, ObnodexApp app)
    {
      log.Section("Конфигурирование приложения iis " + obnodexWebApp.Name);
      Utils.EnsureObnodexSharedIisVirtualDir(log, obnodexWebApp);
      Utils.EnsureAttachmentsIisVirtualDir(log, obnodexWebApp, app);
      Utils.SetIisDirectoryEntryParam(log, obnodexWebApp, "Доступ к родительским каталогам", "AspEnableParentPaths", true);
      Utils.SetIisDirectoryEntryParam(log, obnodexWebApp, "Разрешение чтения", "AccessRead", true);
      Utils.SetIisDirectoryEntryParam(log, obnodexWebApp, "Разрешение на выполнение скриптов", "AccessScript", true);
      Utils.SetIisDirectoryAuthentication(log, obnodexWebApp);
      if (IisDetection.NeedIisMajorVersion() >= 6)
      {
        Utils.SetIisDirectoryEntryParam<string>(log, obnodexWebApp, "Выполнение в пуле ИнМеты", "AppPoolId", "ObnoDexAppPool");
        Utils.SetIisDirectoryEntryParam<int>(log, obnodexWebApp, "Выполнение в многопоточной среде", "AspExecuteInMTA", 1);
        Utils.SetIisDirectoryEntryParam<bool>(log, obnodexWebApp, "Passport аутентификация выкл", "AuthPassport", false);
        Utils.SetIisDirectoryEntryParam<int>(log, obnodexWebApp, "Буфер asp", "AspBufferingLimit", 40111222);
      }
      // This only has an effect below IIS 7; on later versions the pool's v4.0 runtime set in
      // EnsureObnoDexAppPool covers it.
      ChangeAspNetVersionTo40Iis6(obnodexWebApp);
      Utils.SetAspNetRequestAndResponseEncodingWindows1251(log, obnodexWebApp);
    }

    /// <summary>
    /// Rewrites the IIS 6 ScriptMaps list into a new array of the same length. Each string entry
    /// containing v1.1.4322 or v2.0.50727 has every occurrence replaced with v4.0.30319. For
    /// example, a map pointing at a v2.0.50727 aspnet_isapi.dll path then points at the v4.0.30319
    /// one.
    /// </summary>
    private static void ChangeAspNetVersionTo40Iis6(DirectoryEntry obnodexWebApp)
    {
      if (IisDetection.NeedIisMajorVersion() < 7)
      {
        PropertyValueCollection scriptMaps = obnodexWebApp.Properties["ScriptMaps"];
        var valuesArray = (object[]) scriptMaps.Value;
        var newValuesArray = new object[valuesArray.Length];
        var aspFrameworkVersions = new[] {"v1.1.4322", "v2.0.50727"};
        const string newVersion = 
          "v4.0.30319";
        for (var i = 0; i < valuesArray.Length; ++i)
        {
          if (valuesArray[i] is string)
          {
            string temp = valuesArray[i] as string;
            if (aspFrameworkVersions.Any(version => temp.Contains(version)))
            {
              // Aggregate applies the replacement for each old version in turn, so a string
              // holding both versions ends up with both rewritten.
              newValuesArray[i] = aspFrameworkVersions.Aggregate(temp, (current, version) => current.Replace(version, newVersion));
            }
            else
            {
              newValuesArray[i] = valuesArray[i];
            }
          }
          else
          {
            // Non-string entries, and strings naming neither old version, are copied unchanged so
            // their positions in the list are kept.
            newValuesArray[i] = valuesArray[i];
          }
        }
        // The whole array is assigned back to the property value.
        scriptMaps.Value = newValuesArray;
      }
    }
  }
}
