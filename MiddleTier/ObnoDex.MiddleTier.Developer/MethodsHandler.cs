/*
 * Runs a batch of developer methods from the request, and each "method" element gets one "result"
 * element in the response. Save methods write search-form or SQL-select templates into an XML
 * package file in the application root folder. There they are grouped under "class" elements and
 * replace any template of the same name. Exists methods look templates up in the loaded metadata
 * class instead, and ApplyMetaChanges reloads the application. The package is loaded lazily, once
 * per handler instance, and written to disk after every save.
 */
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.Developer
{
  [ComVisible(false)]
  public class MethodsHandler : MethodHandler
  {
    public override void HandleRequest()
    {
      // Any child that is not "method" aborts the rest of the batch with an exception, after
      // earlier methods have already run.
      foreach (XmlElement methodElement in Request.SelectNodes("*"))
      {
        if (methodElement.Name != "method")
        {
          throw new ObnoDexException("Запрос должен содержать только элементы \"method\".");
        }
        string methodName = XmlUtils.NeedAttr(methodElement, "name");
        // The result element is created before dispatch so handlers can write into it through
        // FCurrentResultElement. Methods that write nothing leave it empty, which keeps results
        // matched to methods by position.
        FCurrentResultElement = XmlUtils.AppendElement(Response, "result");
        switch (methodName)
        {
          case "SearchFormTemplateExists":
            HandleSearchFormTemplateExistsMethod(methodElement);
            break;
          case "SaveSearchFormTemplate":
            HandleSaveSearchFormTemplateMethod(methodElement);
            break;
          case "SqlSelectTemplateExists":
            HandleSqlSelectTemplateExistsMethod(methodElement);
            break;
          case "SaveSqlSelectTemplate":
            HandleSaveSqlSelectTemplateMethod(methodElement);
            break;
          case "ApplyMetaChanges":
            HandleApplyMetaChangesMethod();
            break;
          default:
            throw new ObnoDexException("Неизвестный метод \"" + methodName + "\"");
        }
      }
    }

    /// <summary>
    /// Null until DeveloperPackage is first read, and SaveDeveloperPackage writes nothing while it
    /// is null.
    /// </summary>
    private XmlDocument FDeveloperPackage;
    private string DeveloperPackageFileName { get { return Path.Combine(Session.Application.Settings.RootFolder, "_developer.xml"); } }

    private XmlDocument DeveloperPackage
    {
      get
      {
        // On first access, this loads the existing file or starts a new document with an empty
        // "meta" root, which reaches disk only on the next save.
        if (FDeveloperPackage == null)
        {
          FDeveloperPackage = new XmlDocument();
          if (File.Exists(DeveloperPackageFileName))
          {
            FDeveloperPackage.Load(DeveloperPackageFileName);
          }
          else
          {
            // DeveloperPackage here returns the field just assigned, so the getter does not
            // recurse.
            FDeveloperPackage.AppendChild(DeveloperPackage.CreateElement("meta"));
          }
        }
        return FDeveloperPackage;
      }
    }

    private XmlElement FCurrentResultElement;

    private void SaveDeveloperPackage()
    {
      if (FDeveloperPackage != null)
      {
        FDeveloperPackage.Save(DeveloperPackageFileName);
      }
    }

    private static string NeedClassName(XmlElement methodElement)
    {
      return NeedChildText(methodElement, "ClassName");
    }

    private XmlElement EnsureClassElement(string className)
    {
      // Adds a new empty class element when none exists, so repeated saves for one class share the
      // same element.
      XmlElement result = FindNamedChild(DeveloperPackage.DocumentElement, "class", className);
      if (result == null)
      {
        result = DeveloperPackage.CreateElement("class");
        result.SetAttribute("name", className);
        DeveloperPackage.DocumentElement.AppendChild(result);
      }
      return result;
    }

    /// <summary>
    /// Compares the name attribute exactly and case-sensitively, and looks only at direct children;
    /// it returns the first match or null.
    /// </summary>
    private static XmlElement FindNamedChild(XmlNode parentNode, string elementName, string name)
    {
      foreach (XmlElement element in parentNode.SelectNodes(elementName))
      {
        if (element.GetAttribute("name") == name)
        {
          return element;
        }
      }
      return null;
    }

    private static XmlElement FindTemplate(XmlNode classElement, string templateElementName, string templateName)
    {
      return FindNamedChild(classElement, templateElementName, templateName);
    }

    private void HandleSaveTemplateMethod(XmlElement methodElement, string templateElementName)
    {
      string className = NeedClassName(methodElement);
      XmlElement templateElement = NeedChildElement(methodElement, templateElementName);
      string templateName = XmlUtils.NeedAttr(templateElement, "name");
      XmlElement classElement = EnsureClassElement(className);
      // A deep ImportNode copies the template subtree from the request document into the package,
      // because a node cannot be appended to a different document.
      XmlElement newElement = (XmlElement)DeveloperPackage.ImportNode(templateElement, true);
      XmlElement oldElement = FindTemplate(classElement, templateElementName, templateName);
      if (oldElement == null)
      {
        classElement.AppendChild(newElement);
      }
      else
      {
        // ReplaceChild keeps the old template's position among its siblings; if there are
        // duplicates, only the first match is replaced.
        classElement.ReplaceChild(newElement, oldElement);
      }
      // The whole file is rewritten after each save, so several saves in one request each write it
      // again.
      SaveDeveloperPackage();
    }

    private void HandleTemplateExistsMethod(XmlElement methodElement, string templateElementName)
    {
      var metadataClass = NeedMetadataClass(NeedClassName(methodElement));
      string templateName = NeedChildText(methodElement, "TemplateName");
      // The search runs on the metadata class's SourceNode, not on the developer package file that
      // the save methods write to.
      var template = FindTemplate(metadataClass.SourceNode, templateElementName, templateName);
      bool exists = template != null;
      // Answers with the literal text "true" or "false".
      FCurrentResultElement.InnerText = exists ? "true" : "false";
    }

    private void HandleSaveSqlSelectTemplateMethod(XmlElement methodElement)
    {
      HandleSaveTemplateMethod(methodElement, "sql-select-template");
    }

    private void HandleSqlSelectTemplateExistsMethod(XmlElement methodElement)
    {
      HandleTemplateExistsMethod(methodElement, "sql-select-template");
    }

    private void HandleSaveSearchFormTemplateMethod(XmlElement methodElement)
    {
      HandleSaveTemplateMethod(methodElement, "search-form-template");
    }

    private void HandleSearchFormTemplateExistsMethod(XmlElement methodElement)
    {
      HandleTemplateExistsMethod(methodElement, "search-form-template");
    }

    private void HandleApplyMetaChangesMethod()
    {
      Session.Application.Reload();
    }
  }
}
