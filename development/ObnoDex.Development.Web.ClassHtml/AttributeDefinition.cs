/*
 * Finds where a metadata class, or one named member of it, is declared across an application's
 * metadata XML files, and collects the declaring element's attributes per file.
 * FindMemberDefinitions resolves the application's root folder, reads Meta/meta-app.xml and walks
 * its meta-data entries. Each entry's src file ending in xml is searched by
 * FindMemberDefinitionsByFile. GetAttributes then copies the found element's attributes, except
 * name, into AttributeDefinition objects. Files without a match are left out, so the result can be
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydaza.ObnoDex.Runtime;
using System.Xml.XPath;

namespace ObnoDex.Development.Web.ClassHtml
{
    /// <summary>
    /// Matches found in one metadata file: FilePath is the combined path that was opened, File is
    /// only its file name, and Attributes are the declaring element's attributes without name.
    /// </summary>
    public class AttributeDefinitionsByFile
    {
        public readonly String FilePath;
        public readonly String File;
        public readonly AttributeDefinition[] Attributes;

        public AttributeDefinitionsByFile(String filePath, string fileName, AttributeDefinition[] attributeDefinition)
        {
            File = fileName;
            FilePath = filePath;
            Attributes = attributeDefinition;
        }
    }

    public class AttributeDefinition
    {
        public readonly String Name;
        public readonly String Value;

        public AttributeDefinition(String name, string value)
        {
            Name = name;
            Value = value;
        }

    }

    public class ClassMemberDefinition
    {
        public static IEnumerable<AttributeDefinitionsByFile> FindMemberDefinitions(String appId, string className, String memberType, string memberName)
        {
            var app = new DataApplication(appId, null);
            string applicationRootFolder = app.Settings.RootFolder;
            string metaFolder = System.IO.Path.Combine(applicationRootFolder, "Meta");
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(metaFolder);
            // A missing Meta folder stops the search with an exception whose message names the
            // path.
            if (!di.Exists)
            {
                throw new Exception("Не найден путь " + metaFolder);
            }

            var metaAppFile = new XPathDocument(System.IO.Path.Combine(metaFolder, "meta-app.xml"));
            var metaApp = metaAppFile.CreateNavigator();

            // The walk starts at the first meta/meta-data element under the document root and
            // advances through its following siblings with MoveToNext.
            XPathNavigator metaDataSrcNav = metaApp.SelectSingleNode("meta/meta-data");

            var metaDataDefinitions = new List<AttributeDefinitionsByFile>();
            do
            {
                string metadataFileName = System.IO.Path.Combine(metaFolder, metaDataSrcNav.GetAttribute("src", String.Empty));

                // Entries whose src does not end in xml are skipped. Inside a do-while, continue
                // jumps to the MoveToNext test, so the walk still advances.
                if (!metadataFileName.EndsWith("xml"))
                {
                    continue;
                }
                if (FindMemberDefinitionsByFile(metadataFileName, className, memberType, memberName) != null)
                {
                    metaDataDefinitions.Add(FindMemberDefinitionsByFile(metadataFileName, className, memberType, memberName));
                }
            } while (metaDataSrcNav.MoveToNext());

            return metaDataDefinitions;
        }

        private static AttributeDefinitionsByFile FindMemberDefinitionsByFile(String metadataFileName, string className, String memberType, string memberName)
        {
            XPathDocument metadataDoc = new XPathDocument(metadataFileName);
            XPathNavigator metaClassNav = metadataDoc.CreateNavigator();

            XPathNavigator memberNav;
            if (string.IsNullOrEmpty(memberType))
            {
                memberNav = metaClassNav.SelectSingleNode("*/class[@name='" + className + "']");
            }
            else
            {
                memberNav = metaClassNav.SelectSingleNode("*/class[@name='" + className + "']/" + memberType + "[@name='" + memberName + "']");
            }

            // No match yields null, which the caller uses to leave this file out.
            if (memberNav == null)
            {
                return null;
            }

            string fileName = System.IO.Path.GetFileName(metadataFileName);
            return new AttributeDefinitionsByFile(metadataFileName, fileName, GetAttributes(memberNav).ToArray());
        }

        private static List<AttributeDefinition> GetAttributes(XPathNavigator memberNav)
        {
            var ret = new List<AttributeDefinition>();

            // The ./@* path selects every attribute of the element; name is dropped because it is
            // the lookup key.
            foreach (XPathNavigator item in memberNav.Select(@"./@*"))
            {
                if (item.Name != "name")
                {
                    ret.Add(new AttributeDefinition(item.Name, item.Value));
                }
            }
            return ret;
        }
    }
}
