/*
 * Reads and edits a per-user XML profile file. Each select, update, insert or delete child of the
 * request is applied in document order, and other element names are ignored. The profile is loaded
 * or created the first time it is used and written back once at the end, only when some operation
 * changed it.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier.Profiles
{
  /// <summary>
  /// Обработчик метода доступа к сохраняемым индивидуальным настройкам клиентского приложения.
  /// </summary>
  [ComVisible(false)]
  public class ProfilesHandler : MethodHandler
  {
    /// <summary>
    /// Выполнить операции, заданные в текущем запросе к методу.
    /// </summary>
    public override void HandleRequest()
    {
      foreach (XmlElement item in Request.SelectNodes("*"))
      {
        switch (item.Name)
        {
          case "select":
            HandleSelect(item);
            break;
          case "update":
            HandleUpdate(item);
            break;
          case "insert":
            HandleInsert(item);
            break;
          case "delete":
            HandleDelete(item);
            break;
        }
      }

      // The file is written only when it was loaded during this request and some operation set
      // FHasChanges.
      if (FHasChanges && FCurrentUserProfile != null)
      {
        FCurrentUserProfile.Save(CurrentUserProfileFileName);
      }
    }

    private string CurrentUserProfileFileName
    {
      get
      {
        string currentUserSettingsFileName = Session.CurrentUser.Account.Replace('\\', '_') + ".xml";
        return System.IO.Path.Combine(Session.Application.Settings.RootFolder,
          "UserProfiles", currentUserSettingsFileName);
      }
    }

    private XmlDocument FCurrentUserProfile;

    /// <summary>
    /// Профиль пользователя, редактируемый методом.
    /// Корневой элемент - profile.
    /// </summary>
    public XmlDocument CurrentUserProfile
    {
      get
      {
        if (FCurrentUserProfile == null)
        {
          // A missing file starts an empty document with a profile root. The file is not created
          // until Save.
          FCurrentUserProfile = new XmlDocument();
          if (System.IO.File.Exists(CurrentUserProfileFileName))
          {
            FCurrentUserProfile.Load(CurrentUserProfileFileName);
          }
          else
          {
            FCurrentUserProfile.AppendChild(FCurrentUserProfile.CreateElement("profile"));
          }
        }
        return FCurrentUserProfile;
      }
    }

    private bool FHasChanges;

    /// <summary>
    /// Обеспечить наличие в профиле пользователя указанного пути, при отсутствии
    /// необходимых элементов в иерархии - создать.
    /// </summary>
    /// <param name="path">Ссылки на элементы, составляющие путь.</param>
    /// <param name="pathLength">Количество использованных элементов к пути.</param>
    /// <returns>Ссылка на элемент, содержащий требуемый путь (последний элемент path).</returns>
    protected XmlElement ForcePath(string[] path, int pathLength)
    {
      // Each path item is evaluated as XPath relative to the current element. The first match is
      // followed, and a missing item is appended. pathLength lets a caller stop before the last
      // item.
      XmlElement currentElement = CurrentUserProfile.DocumentElement;
      for (int level = 0; level < pathLength; level++)
      {
        string pathItem = path[level];
        XmlElement selectedElement = (XmlElement) currentElement.SelectSingleNode(pathItem);
        currentElement = selectedElement ?? currentElement.AppendElement(pathItem);
      }
      return currentElement;
    }

    private enum TextReplacement
    {
      NotEmpty, // TextReplacement.NotEmpty - при update заменять text только при наличии сообщения.
      Always    // TextReplacement.Always - при update заменять text безусловно.
    }

    /// <summary>
    /// Merges the source into the destination. Attributes are overwritten and extra ones are kept.
    /// Each child element is merged recursively into the first destination child with the same
    /// name, so same-named source siblings all land in one element. The text is replaced according
    /// to textReplacement, and Always clears it when the source text is empty.
    /// </summary>
    private static void UpdateChildrenFrom(
      XmlElement sourceElement, XmlElement destElement, TextReplacement textReplacement)
    {
      // Копировать свойства
      for (int i = 0; i < sourceElement.Attributes.Count; i++)
      {
        XmlAttribute attr = sourceElement.Attributes[i];
        destElement.SetAttribute(attr.Name, attr.Value);
      }

      // Копировать пути-элементы
      for (int i = 0; i < sourceElement.ChildNodes.Count; i++)
      {
        XmlNode srcChild = sourceElement.ChildNodes[i];
        if (srcChild.NodeType != XmlNodeType.Element)
          continue;
        XmlElement dstChild = (XmlElement)destElement.SelectSingleNode(srcChild.Name) ??
          (XmlElement)destElement.AppendChild(destElement.OwnerDocument.CreateElement(srcChild.Name));
        UpdateChildrenFrom((XmlElement)srcChild, dstChild, textReplacement);
      }

      // Копировать text
      string ownText = GetOwnText(sourceElement);
      if (textReplacement == TextReplacement.Always || !string.IsNullOrEmpty(ownText))
        ReplaceOwnText(destElement, ownText);
    }

    private static void ExtractRequestPathAndData(XmlNode requestElement, out string[] path, out XmlElement dataElement)
    {
      // The path is split on slashes, so forms/main gives the items forms and main.
      path = requestElement.NeedAttr("path").Split('/');
      dataElement = (XmlElement) requestElement.SelectSingleNode("data");
      if (dataElement == null)
        throw new ObnoDexException("Отсутствует обязательный элемент \"data\".");
    }

    private void HandleSelect(XmlNode selectElement)
    {
      // Получить через xpath фрагмент настроек
      string path = selectElement.NeedAttr("path");
      // deep defaults to true. With false, only the selected nodes themselves are imported,
      // without their children.
      bool deep = XStrUtils.ToBool(selectElement.GetAttr("deep", "true"), true);

      // Each select appends its own data element to the response, even when nothing matches.
      XmlElement responseData = CreateResponseElement("data");
      Response.AppendChild(responseData);
      foreach (XmlNode xmlNode in CurrentUserProfile.DocumentElement.SelectNodes(path))
      {
        responseData.AppendChild(responseData.OwnerDocument.ImportNode(xmlNode, deep));
      }
    }

    private void HandleUpdate(XmlNode updateElement)
    {
      string[] path;
      XmlElement data;
      ExtractRequestPathAndData(updateElement, out path, out data);
      // Only the exact value not-empty selects NotEmpty. Any other value, or a missing attribute,
      // means Always.
      TextReplacement textReplacement = updateElement.GetAttr("text-replacement", "always") ==
        "not-empty" ? TextReplacement.NotEmpty : TextReplacement.Always;
      UpdateChildrenFrom(data, ForcePath(path, path.Length), textReplacement);
      FHasChanges = true;
    }

    private void HandleInsert(XmlNode insertElement)
    {
      string[] path;
      XmlElement data;
      ExtractRequestPathAndData(insertElement, out path, out data);
      // Если хотят обновить свойство, не трогая связанный с ним объект -- используют update
      XmlElement destination = ForcePath(path, path.Length - 1).AppendElement(path[path.Length - 1]);
      // Свойства
      foreach (XmlAttribute attr in data.Attributes)
      {
        destination.SetAttribute(attr.Name, attr.Value);
      }
      foreach (XmlNode child in data.ChildNodes)
      {
        destination.AppendChild(destination.OwnerDocument.ImportNode(child, true));
      }
      FHasChanges = true;
    }

    private void HandleDelete(XmlNode deleteElement)
    {
      string path = deleteElement.NeedAttr("path");
      // The matches are copied into a list before removal, so removing nodes does not disturb the
      // enumeration. FHasChanges is set only when something was removed.
      foreach (XmlNode xmlNode in CurrentUserProfile.DocumentElement.SelectNodes(path).Cast<XmlNode>().ToList())
      {
        xmlNode.ParentNode.RemoveChild(xmlNode);
        FHasChanges = true;
      }
    }
  }
}
