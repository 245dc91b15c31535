using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Sydaza.Utils;

namespace ObnoDex.ServerConfigurator
{
  /// <summary>
  /// Приложение ИнМеты в своём каталоге: идентификатор - элемент id файла Meta/_db_info.xml,
  /// имя приложения iis - config/app-path файла Meta/_config.xml (без него - идентификатор, как у DataApplication).
  /// </summary>
  public class ObnodexApp
  {
    public ObnodexApp(string appFolderPath)
    {
      FolderPath = appFolderPath;
      string metaFolder = Path.Combine(appFolderPath, "Meta");
      // The id comes from Meta/_db_info.xml, the same file that IsObnoDexFolderPath checks.
      AppId = XmlUtils.NeedChildElement(XmlUtils.LoadDocument(Path.Combine(metaFolder, "_db_info.xml")).DocumentElement, "id").InnerText;
      string configFileName = Path.Combine(metaFolder, "_config.xml");
      // _config.xml is optional. Without the file, the IIS name is AppId.
      IisAppName = File.Exists(configFileName) ? XmlUtils.GetChildText(XmlUtils.LoadDocument(configFileName).DocumentElement, "app-path", AppId) : AppId;
    }

    public string AppId { get; private set; }
    public string IisAppName { get; private set; }
    public string FolderPath { get; private set; }

    public string AttachmentsFolderPath
    {
      get { return Path.Combine(FolderPath, "Web", "Attachments"); }
    }

    /// <summary>
    /// Создаёт каталог прикреплённых файлов и даёт NetworkService (учётной записи пула ObnoDexAppPool)
    /// право изменения каталога приложения: приложение пишет в нём базу, журналы и прикреплённые файлы.
    /// </summary>
    public void Configure(ILog log)
    {
      log.Section("Конфигурирование приложения ИнМеты " + AppId + " (каталог " + FolderPath + ")");
      log.InformationLine("Каталог прикреплённых файлов " + AttachmentsFolderPath);
      // CreateDirectory does nothing for an existing folder, so Configure can be run again.
      Directory.CreateDirectory(AttachmentsFolderPath);
      log.InformationLine("Право изменения каталога приложения для NetworkService");
      // The well-known SID is used instead of an account name, so this does not depend on how the
      // OS names the account.
      var networkService = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
      DirectorySecurity security = Directory.GetAccessControl(FolderPath);
      // Container and object inheritance extend the right to every subfolder and file, including
      // Web\Attachments created above.
      security.AddAccessRule(new FileSystemAccessRule(networkService, FileSystemRights.Modify,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
      // The rule is added to the existing ACL, so rights already on the folder are kept.
      Directory.SetAccessControl(FolderPath, security);
    }
  }
}
