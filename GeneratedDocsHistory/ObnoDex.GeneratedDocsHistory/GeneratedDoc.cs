/*
 * Records each generated document together with its collector XML and the template that produced
 * it, and lists earlier generations of a document for one object. Save creates the record and
 * links it to a template record found or created by EnsureTemplate. That lookup matches on an MD5
 * of the template file plus substitute.xml. Save also returns the image nodes that the caller then
 * passes one by one to AddFileToDoc. AddFileToDoc stores each image and rewrites its node to point
 * at it. After the first lookup the template id is cached in the instance, so later Save calls on
 * the same instance reuse it without rehashing. GetHistory reads the stored records for the
 * document name and object, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.GeneratedDocsHistory {
  public class GeneratedDoc {
    private readonly string _appId;
    private readonly string _docName;
    private readonly string _user;
    private DataId _templateId;

    public GeneratedDoc(string appId, string docName, string user) {
      _appId = appId;
      _docName = docName;
      _user = user;
    }


    /// <summary>
    /// History works only when the application metadata defines the System/GeneratedDocument class.
    /// Save and GetHistory return empty results without it, while AddFileToDoc does not check.
    /// </summary>
    private static bool IsSupportHistory(DataApplication application) {
      var generatedDocClass = application.Metadata.Classes.Find("System/GeneratedDocument");
      return generatedDocClass != null;
    }


    /// <summary>
    /// Сохранить хэш шаблона, коллектор, сформированный документ
    /// </summary>
    /// <returns>Идентификатор созданного сформированного документа</returns>
    public string Save(string collectXml, string objectClass, string objectId, out List<string> filesToSave) {
      // Assigned first so the out list is empty, not null, when history is unsupported.
      filesToSave = new List<string>();
      var application = new DataApplication(_appId);
      if (!IsSupportHistory(application)) {
        return string.Empty;
      }
      using (var session = application.CreateSession(_user)) {
        session.UpdateLogMode = UpdateLogMode.Disable;
        var generatedDoc = session["System/GeneratedDocument"].AddNew();
        generatedDoc.SetString("User", _user);
        generatedDoc.SetDateTime("Date", DateTime.Now);
        generatedDoc.SetString("ObjectClass", objectClass);
        generatedDoc.SetString("ObjectId", objectId);
        generatedDoc.SetString("CollectXml", collectXml);
        // EnsureTemplate may add a new template object to this same session, so the single Commit
        // below stores the document and any new template together.
        var generatedDocTemplate = EnsureTemplate(session);
        generatedDoc.SetLink("Template", generatedDocTemplate);
        session.Commit();

        // Each entry is the outer XML of a non-empty collector node selected by an image-range
        // pattern in the template's substitute XML.
        filesToSave = GetImageFileNamesToSave(collectXml, generatedDocTemplate.GetString("Substitute"));
        // This id is the historyDocId that AddFileToDoc expects.
        return generatedDoc.Id.ToString();
      }
    }

    public void AddFileToDoc(string historyDocId, string fileNodeName, string fileName, string fileContent) {
      var application = new DataApplication(_appId);
      using (var session = application.CreateSession(_user)) {
        session.UpdateLogMode = UpdateLogMode.Disable;
        // Only CollectXml is loaded because it is the one field rewritten below.
        var genDoc = session["System/GeneratedDocument"]
          .QueryObject("<CollectXml/>", new DataId(historyDocId));
        if (!DataObject.Assigned(genDoc)) {
          throw new Exception("Не найден сформированный документ с идентфикатором " + historyDocId);
        }
        var file = genDoc.GetChilds("System/GeneratedDocumentImage").AddNew();
        file.SetString("ImageType", Path.GetExtension(fileName));
        file.SetString("Image", fileContent);
        var docXml = new XmlDocument();
        docXml.LoadXml(genDoc.GetString("CollectXml"));
        // A file name containing an apostrophe is wrapped in double quotes so the XPath literal
        // stays intact, e.g. O'Neil.png gives text()="O'Neil.png".
        var quote = fileName.Contains("'") ? "\"" : "'";
        // Selects the first element with that name anywhere in the collector whose text equals the
        // file name exactly.
        var fileNode = docXml.SelectSingleNode("//" + fileNodeName + "[text()=" + quote + fileName + quote + "]");
        if (fileNode == null) {
          throw new Exception("В коллекторе не найден узел " + fileNodeName + " с файлом " + fileName);
        }
        // The node text becomes the image class IdentName, a colon and the new image id, so the
        // stored collector refers to the saved image instead of the file name.
        fileNode.InnerText = file.Class.IdentName + ":" + file.Id;
        genDoc.SetString("CollectXml", docXml.OuterXml);
        session.Commit();
      }
    }


    public List<DocVersion> GetHistory(string objectClass, string objectId) {
      var application = new DataApplication(_appId);
      if (!IsSupportHistory(application)) {
        return new List<DocVersion>();
      }
      using (var session = application.CreateSession(_user)) {
        var genDocList = session["System/GeneratedDocument"]
          .Query(
            "<User/><Date/><Template/>",
            "Template.Name = ? and ObjectClass = ? and ObjectId = ?",
            new object[] { _docName, objectClass, objectId }
          );

        var history = new List<DocVersion>();
        foreach (DataObject genDoc in genDocList) {
          var user = genDoc.GetString("User");
          // A stored account found in the application users is shown as "Caption (Account)";
          // otherwise the raw stored value is kept.
          var appUser = application.Settings.Users.FindByAccount(user);
          if (appUser != null) {
            user = appUser.Caption + " (" + appUser.Account + ")";
          }
          var version = new DocVersion {
            Date = genDoc.GetDateTime("Date"),
            User = user,
            Id = genDoc.Id.ToString()
          };
          history.Add(version);
        }
        // The arguments are swapped in the comparison, so the list is sorted by date descending,
        // newest first.
        history.Sort((v1, v2) => DateTime.Compare(v2.Date, v1.Date));
        return history;
      }

    }


    private string GetTemplateFolderPath() {
      var application = new DataApplication(_appId);
      var templateFolder = Path.Combine("Web", "gen_docs", _docName);
      return Path.Combine(application.Settings.RootFolder, templateFolder);
    }

    private string GetTemplateCaption() {
      var vcsFilePath = Path.Combine(GetTemplateFolderPath(), "vcs.xml");
      // The document name is the caption when vcs.xml is absent, and it is also passed to
      // GetChildText as the fallback value.
      if (!File.Exists(vcsFilePath)) {
        return _docName;
      }
      var doc = new XmlDocument();
      doc.Load(vcsFilePath);
      return XmlUtils.GetChildText(doc.DocumentElement, "caption", _docName);
    }


    private List<string> GetImageFileNamesToSave(string collectXml, string substituteXml) {
      var document = new XmlDocument();
      document.LoadXml(collectXml);
      var parameters = new XmlDocument();
      parameters.LoadXml(substituteXml);
      var imagesOuterXml = new List<string>();
      // Only image-range elements with a non-empty data-pattern count. The pattern is prefixed
      // with "//", so "photo" selects every photo element in the collector.
      foreach (XmlNode imageRangeNode in parameters.SelectNodes("//image-range")) {
        var pattern = XmlUtils.GetAttr(imageRangeNode, "data-pattern");
        if (string.IsNullOrEmpty(pattern)) {
          continue;
        }
        foreach (XmlNode imageXml in document.SelectNodes("//" + pattern)) {
          // Empty nodes carry no file and are skipped. A node matched by several patterns is
          // listed once per pattern.
          if (string.IsNullOrEmpty(imageXml.InnerText)) {
            continue;
          }
          imagesOuterXml.Add(imageXml.OuterXml);
        }
      }
      return imagesOuterXml;
    }

    private DataObject EnsureTemplate(DataSession session) {
      // The id cached by an earlier call on this instance is used directly, skipping the hash and
      // the query.
      if (_templateId != null) {
        return session["System/GeneratedDocumentTemplate"][_templateId];
      }

      string templateFileName, substituteXml;
      byte[] templateBytes;
      var templateHash = CalculateTemplateHash(out templateFileName, out templateBytes, out substituteXml);

      // Matching on both name and hash means that editing the template file or substitute.xml
      // yields a new template record, while older documents keep their link to the old one.
      var templates = session["System/GeneratedDocumentTemplate"]
          .Query("", "Name = ? and TemplateHash = ?", new object[] { _docName, templateHash });
      if (templates.Count > 0) {
        _templateId = templates[0].Id;
        return templates[0];
      }
      var template = session["System/GeneratedDocumentTemplate"].AddNew();
      template.SetString("Name", _docName);
      template.SetString("Caption", GetTemplateCaption());
      template.SetString("TemplateFileName", templateFileName);
      template.SetString("TemplateContent", Convert.ToBase64String(templateBytes));
      template.SetString("Substitute", substituteXml);
      template.SetString("TemplateHash", templateHash);
      // The id is cached before commit, because the new object is committed later by Save's
      // session.
      _templateId = template.Id;
      return template;
    }

    private string CalculateTemplateHash(out string templateFileName, out byte[] templateBytes, 
        out string substituteXml) {
      var templatePath = GetTemplateFolderPath();
      // The hash covers the template bytes first and then the substitute XML text as UTF-8;
      // TransformFinalBlock closes the hash.
      var md5 = new MD5CryptoServiceProvider();

      templateFileName = GetTemplateFileName(templatePath);
      templateBytes = File.ReadAllBytes(Path.Combine(templatePath, templateFileName));
      md5.TransformBlock(templateBytes, 0, templateBytes.Length, templateBytes, 0);

      var doc = new XmlDocument();
      doc.Load(Path.Combine(templatePath, "substitute.xml"));
      substituteXml = doc.OuterXml;
      var substituteBytes = Encoding.UTF8.GetBytes(substituteXml);
      md5.TransformFinalBlock(substituteBytes, 0, substituteBytes.Length);
      // BitConverter gives hyphen-separated hex pairs, so the 16-byte MD5 becomes a 47-character
      // string such as "0A-1B-…".
      return BitConverter.ToString(md5.Hash).ToUpper();
    }
    private string GetTemplateFileName(string templateFolderPath) {
      // When report.xml exists it decides alone: a DocumentGenerator of "RtfSubstitutor" selects
      // template.rtf, and any other value selects template.dot. Without report.xml, template.rtf
      // is used if present, else template.dot.
      var templateFilePath = Path.Combine(templateFolderPath, "report.xml");
      if (File.Exists(templateFilePath)) {
        var doc = new XmlDocument();
        doc.Load(templateFilePath);
        var generator = XmlUtils.GetAttr(doc.DocumentElement, "DocumentGenerator");
        if (generator == "RtfSubstitutor") {
          return "template.rtf";
        }
        return "template.dot";
      }
      return File.Exists(Path.Combine(templateFolderPath, "template.rtf")) ? "template.rtf" : "template.dot";
    }
  }
}
