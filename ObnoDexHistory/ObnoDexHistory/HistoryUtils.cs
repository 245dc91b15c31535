/*
 * Supports archive ("history") copies of data objects. The generator builds history-class metadata
 * XML from the application's classes and their incomplete source XML. It clones each class that
 * supports history, together with every class reachable from it, renames the class and its
 * references with a history suffix, and adds date and actual-object properties. It also appends
 * deny rules, method resources and tracked link paths. The table initializer fills history tables
 * from existing rows in batches, then redirects link columns to the current archive copies. The
 * remaining static helpers read and set archive-copy properties, walk object trees and copy
 * archive copies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Reflection;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDexHistory
{
	public class HistoryUtils
	{
		/// <summary>
		/// Appended, not prefixed, by MakeHistoryName to a class, table or reference name. For
		/// example, "Order" becomes "OrderHistory".
		/// </summary>
		public const string HistoryPropertyPrefix = "History";
		/// <summary>
		/// The generator declares this as a 12-character char field, but FindActualObject and
		/// SetActualObject also accept a link property here.
		/// </summary>
		public const string HistoryPropertyName_ActualObject = "HistoryActualObject";
		public const string HistoryPropertyName_BeginDate = "HistoryBeginDate";
		/// <summary>
		/// An archive copy whose end date is null counts as current; the link-redirect SQL and
		/// CopyCurrentArcCopyToNewArcCopy rely on this.
		/// </summary>
		public const string HistoryPropertyName_EndDate = "HistoryEndDate";
		/// <summary>
		/// Attribute on history class nodes and on track-changes nodes that names the info class;
		/// the default is DefaultInfoClass.
		/// </summary>
		public const string InfoPropertyName = "info-class";
		public const string InfoLinkClass = "HistoryInfoLink";
		public const string DefaultInfoClass = "HistoryDefaultInfo";
		/// <summary>
		/// Set on the actual class's metadata by the generated completion XML and read by
		/// GetHistoryClass.
		/// </summary>
		public const string MetadataHistoryProperty = "history-class";
		/// <summary>
		/// Set on each generated history class and read back by GetActualObjectClass, so the two
		/// classes point at each other.
		/// </summary>
		public const string MetadataActualClassAttributeName = "original-class";
		/// <summary>
		/// Generate, InitHistoryTables and UpdateActualLinksToHistoryLinks use this to choose
		/// classes. ProcessClass reads the same attribute through an overload with a third argument
		/// of true.
		/// </summary>
		public static bool SupportsHistory(MetadataClass cls)
		{
			return XmlUtils.GetBoolAttr(cls.SourceNode, "supports-history");
		}
		internal static MetadataClass GetHistoryClass(MetadataClass cls)
		{
			return cls.Metadata.Classes.Need(XmlUtils.GetAttr(cls.SourceNode, MetadataHistoryProperty));
		}
		internal static MetadataClass GetActualObjectClass(MetadataClass historyClass)
		{
			string actualClassname = XmlUtils.GetAttr(historyClass.SourceNode, MetadataActualClassAttributeName);
			return historyClass.Metadata.Classes.Need(actualClassname);
		}

		/// <summary>
		/// Returns the actual object whether the property is a link or a string id. It returns null
		/// when the property is null, the id is empty, or the loaded object is null or in error.
		/// </summary>
		internal static DataObject FindActualObject(DataObject historyObject)
		{
			DataObject result = null;
			DataProperty actualObjectProperty = historyObject[HistoryPropertyName_ActualObject];
			if (!actualObjectProperty.IsNull)
			{
				if (actualObjectProperty is LinkProperty)
				{
					result = ((LinkProperty)actualObjectProperty).Value;
				}
				else
				{
					string actualObjectId = ((StringProperty)actualObjectProperty).Value;
					if (!string.IsNullOrEmpty(actualObjectId))
					{
						// A string id is resolved in the history object's own session, using the
						// class named by the history class's original-class attribute.
						result = historyObject.Session[GetActualObjectClass(historyObject.Class)].GetObject(new DataId(actualObjectId));
					}
				}
			}
			// Normalizes null and error objects to null, so callers need to check for only one
			// empty case.
			if (result != null && (result.IsNull || result.IsError))
			{
				result = null;
			}
			return result;
		}

        /// <summary>
        /// Mirrors FindActualObject: an unassigned object clears the property, a link property
        /// stores the object itself, and otherwise the id is stored as a string.
        /// </summary>
        internal static void SetActualObject(DataObject historyObject, DataObject actualObject)
        {
            DataProperty actualObjectProperty = historyObject[HistoryPropertyName_ActualObject];
            if (!DataObject.Assigned(actualObject))
            {
                actualObjectProperty.Clear();
            }
            else
            {
                if (actualObjectProperty is LinkProperty)
                {
                    actualObjectProperty.UntypedValue = actualObject;
                }
                else
                {
                    actualObjectProperty.UntypedValue = actualObject.Id.ToString();
                }
            }
        }

		/// <summary>
		/// The DataApplication built here supplies only its class list; the generator combines
		/// those classes with the given XML and returns the result as a string.
		/// </summary>
		public static string GenerateHistoryMetadata(string appId, string serverAddr, XmlDocument incompleteMetadata)
		{
			DataApplication virginApplication = new DataApplication(appId, serverAddr);
			HistoryMetadataGenerator generator = new HistoryMetadataGenerator(virginApplication.Metadata.Classes, incompleteMetadata);
			return generator.Generate();
		}
		public static void InitHistoryTables(DataApplication app, InitHistoryTablesProcessingDelegate processing)
		{
			HistoryTablesInitializer initializer = new HistoryTablesInitializer(app);
			initializer.InitHistoryTables(processing);
		}
		/// <summary>
		/// This wrapper and the following ones create a new HistorySession on every call and share
		/// no state between calls.
		/// </summary>
		public static DataObject PutObjectToArchive(DataObject actualObject, DateTime date)
		{
			return new HistorySession().PutObjectToArchive(actualObject, date);
		}
		public static DataObjectList GetArcCopiesOfActualObject(DataObject actualObject)
		{
			return new HistorySession().GetArcCopiesOfActualObject(actualObject);
		}
		public static DataObject GetCurrentArcCopyOfActualObject(DataObject actualObject)
		{
			return new HistorySession().GetCurrentArcCopy(actualObject);
		}
		public static XmlDocument GetInfoLinksXml(DataObject actualObject)
		{
			return GetInfoLinksXml(actualObject.Session, actualObject.Class, actualObject.Id);
		}
		public static XmlDocument GetInfoLinksXml(DataSession session, MetadataClass actualObjectClass, DataId actualObjectId)
		{
			return new HistorySession().GetInfoLinksXml(session, actualObjectClass, actualObjectId);
		}
		/// <summary>
		/// Receives progress text from InitHistoryTables, which calls it synchronously during the
		/// work.
		/// </summary>
		public delegate void InitHistoryTablesProcessingDelegate(string message);

		/// <summary>
		/// Quotes and comma-joins the ids using their string form, so ids A and B give 'A','B'; an
		/// empty sequence gives an empty string.
		/// </summary>
		public static string MakeInSection(IEnumerable<DataId> ids)
		{
			StringBuilder result = new StringBuilder();
			foreach (DataId id in ids)
			{
				if (result.Length > 0)
				{
					result.Append(',');
				}
				result.Append('\'').Append(id).Append('\'');
			}
			return result.ToString();
		}

		/// <summary>
		/// Builds a single output document per Generate call; FHistoryRoot must be set before any
		/// ProcessClass call.
		/// </summary>
		private class HistoryMetadataGenerator
		{
			private readonly MetadataClassList FClasses;
			/// <summary>
			/// Used as a set of class names already cloned. It stops repeat work and endless
			/// recursion, because neighbours are walked through associations, owners and children.
			/// </summary>
			private readonly Dictionary<string, object> FClassNames = new Dictionary<string, object>();
			/// <summary>
			/// Keyed by the class where a tracked path ends. Each entry holds the last step of one
			/// path, whose Prev chain leads back to the class that declared it.
			/// </summary>
			private readonly Dictionary<string, List<LinkPartWithInfoClassName>> FLinkPaths = new Dictionary<string, List<LinkPartWithInfoClassName>>();
			private readonly XmlDocument FIncompleteMetaData;
			/// <summary>
			/// Maps each history class name to its appended node. Generate looks up path end
			/// classes here by indexer, so those classes must have been cloned.
			/// </summary>
			private readonly Dictionary<string, XmlNode> FHistoryNodes = new Dictionary<string, XmlNode>();
			private XmlNode FHistoryRoot;


			private static string MakeHistoryName(string name)
			{
				return name + HistoryPropertyPrefix;
			}
			/// <summary>
			/// The class name is placed directly inside the XPath predicate.
			/// </summary>
			private XmlNode GetClassNode(string className)
			{
				return FIncompleteMetaData.DocumentElement.SelectSingleNode(string.Format("class[@name='{0}']", className));
			}
			/// <summary>
			/// Only a non-empty value is renamed, so absent references stay absent instead of
			/// becoming a bare suffix.
			/// </summary>
			private static void ReplaceHistoryAttr(XmlNode historyNode, string attrName)
			{
				string attrValue = XmlUtils.GetAttr(historyNode, attrName);
				if (attrValue != "")
				{
					XmlUtils.SetAttr(historyNode, attrName, MakeHistoryName(attrValue));
				}
			}
			private static XmlNode AddPropertyNode(XmlNode classNode, string name, string caption, string dataField, string dataType, string dataLength, string dataNullable, string searchable, string editable)
			{
				XmlNode node = XmlUtils.AppendElement(classNode, "property");
				XmlUtils.SetAttr(node, "name", name);
				XmlUtils.SetAttr(node, "caption", caption);
				XmlUtils.SetAttr(node, "data-field", dataField);
				XmlUtils.SetAttr(node, "data-type", dataType);
				XmlUtils.SetAttr(node, "data-length", dataLength);
				XmlUtils.SetAttr(node, "data-nullable", dataNullable);
				XmlUtils.SetAttr(node, "searchable", searchable);
				XmlUtils.SetAttr(node, "editable", editable);
				return node;
			}
			private static Stream GetExecutingAssemblyResource(string name)
			{
				return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
			}

			public HistoryMetadataGenerator(MetadataClassList classes, XmlDocument incompleteMetadata)
			{
				FClasses = classes;
				FIncompleteMetaData = incompleteMetadata;
			}
			
			/// <summary>
			/// Cloning happens before recursion into neighbours, and the FClassNames entry is added
			/// first, so a cycle back to this class returns immediately.
			/// </summary>
			private void ProcessClass(MetadataClass cls, Dictionary<string, string> virtualPropertyNameMap)
			{
				string className = cls.Name;
				if (FClassNames.ContainsKey(className))
					return;
				FClassNames.Add(className, null);
				XmlNode originalClassNode = GetClassNode(className);
				// ImportNode makes a deep copy owned by the output document, so every edit below
				// leaves the input metadata untouched.
				XmlNode historyClassNode = FHistoryRoot.OwnerDocument.ImportNode(originalClassNode, true);
				XmlUtils.SetAttr(historyClassNode, "prog-id", MakeHistoryName(cls.SessionMemberProgId));
				XmlUtils.SetAttr(historyClassNode, HistoryUtils.MetadataActualClassAttributeName, className);
				XmlUtils.SetAttr(historyClassNode, "supports-history", "false");
				XmlUtils.SetAttr(historyClassNode, "is-history", "true");
				XmlUtils.SetAttr(historyClassNode, "caption", XmlUtils.GetAttr(originalClassNode, "caption") + " (Архив)");
				XmlUtils.SetAttr(historyClassNode, "list-caption", XmlUtils.GetAttr(originalClassNode, "list-caption") + " (Архив)");
				ReplaceHistoryAttr(historyClassNode, "name");
				ReplaceHistoryAttr(historyClassNode, "data-table");
				// Renames virtual properties whose key "Class.IdentName_Property" appears in the
				// map from CollectVirtualProperties; properties without an entry keep their names.
				foreach (XmlNode vpNode in historyClassNode.SelectNodes("property[@is-virtual='true']"))
				{
					string newVPName;
					if (virtualPropertyNameMap.TryGetValue(cls.Name + "." + XmlUtils.NeedAttr(vpNode, "name"), out newVPName))
					{
						XmlUtils.SetAttr(vpNode, "name", newVPName);
					}
				}
				// Association and aggregation targets, including per-case classes and roles, are
				// redirected so that archive copies reference other archive classes.
				foreach (XmlNode assocOrAggNode in historyClassNode.SelectNodes("property[@purpose='association' or @purpose='aggregation']"))
				{
					ReplaceHistoryAttr(assocOrAggNode, "ref-class");
					foreach (XmlNode caseNode in assocOrAggNode.SelectNodes("case"))
					{
						ReplaceHistoryAttr(caseNode, "ref-class");
						ReplaceHistoryAttr(caseNode, "ref-role");
					}
				}
				foreach (XmlNode virtualPropertyNode in historyClassNode.SelectNodes("object-view/virtual-property[@aggregation]"))
				{
					ReplaceHistoryAttr(virtualPropertyNode, "aggregation");
				}
				// Any failure in rewriting a navigation path is rethrown with the view name and
				// class name added to the message.
				foreach (XmlNode viewNode in historyClassNode.SelectNodes("object-view/virtual-property[@navigation]"))
				{
					try
					{
						this.ReplaceHistoryViewNavigation(cls, viewNode, "navigation");
					}
					catch (Exception error)
					{
						throw new Exception(string.Format(
							"Ошибка при создания представления {0} в классе {1}: {2}", 
							XmlUtils.GetAttr(viewNode.ParentNode, "name"), 
							cls.Name,
							error.Message));
					}
				}
				foreach (XmlNode childSearchNode in historyClassNode.SelectNodes("child-search"))
				{
					ReplaceHistoryAttr(childSearchNode, "child-path");
				}
				// Every history class gets begin and end dates plus the actual-object column; the
				// actual-object field is not nullable.
				AddPropertyNode(historyClassNode, HistoryPropertyName_BeginDate, "Дата начала", HistoryPropertyName_BeginDate, "datetime", "16", "true", "true", "true");
				AddPropertyNode(historyClassNode, HistoryPropertyName_EndDate, "Дата окончания", HistoryPropertyName_EndDate, "datetime", "16", "true", "true", "true");
				XmlNode actualObjectPropertyNode = AddPropertyNode(historyClassNode, HistoryPropertyName_ActualObject, "Актуальный объект", HistoryPropertyName_ActualObject, "char", "12", "false", "false", "true");
				XmlUtils.SetAttr(actualObjectPropertyNode, "purpose", "data");

				// This overrides any info-class value copied from the original node.
				XmlUtils.SetAttr(historyClassNode, InfoPropertyName, DefaultInfoClass);
				// FHistoryNodes.Add would throw on a duplicate name; the FClassNames guard keeps
				// each name unique.
				FHistoryNodes.Add(MakeHistoryName(className), FHistoryRoot.AppendChild(historyClassNode));

				// Deny rules are emitted only for classes with no owners or marked as root.
				// ProcessDeny then covers their child classes recursively.
				if (cls.Owners.Count == 0 || cls.IsRoot)
				{
					XmlDocument xml = new XmlDocument(); 
					using (Stream stream = GetExecutingAssemblyResource("ObnoDexHistory.HistoryDeny.xml"))
						xml.Load(stream);
					this.ProcessDeny(cls, xml.DocumentElement, "");
				}

				// The resource is loaded again for each class because its root is renamed and
				// edited before being imported.
				XmlDocument methods = new XmlDocument();
				using (Stream stream = GetExecutingAssemblyResource("ObnoDexHistory.ClassCompletion.xml"))
					methods.Load(stream);
				XmlUtils.SetAttr(methods.DocumentElement, "name", className);
				XmlUtils.SetAttr(methods.DocumentElement, MetadataHistoryProperty, MakeHistoryName(className));
				bool supportsHistory = XmlUtils.GetBoolAttr(cls.SourceNode, "supports-history", true);
				if (supportsHistory)
				{
					// Если это не корневой класс, то форма истории корневого класса уже определена
					if (!cls.IsRoot)
						methods.DocumentElement.RemoveChild(methods.DocumentElement.SelectSingleNode("method[@name='ShowHistoryForm']"));
					FHistoryRoot.AppendChild(FHistoryRoot.OwnerDocument.ImportNode(methods.DocumentElement, true));
				}
				
				// Link paths are read from the original class node, not the clone, because they
				// name actual properties and classes.
				ProcessLinkPaths(className);
				ProcessNearByClasses(className, virtualPropertyNameMap);
			}
			/// <summary>
			/// Splits the path on dots and suffixes only segments containing an underscore. For
			/// example, "Owner.Item_Price" becomes "Owner.Item_PriceHistory".
			/// </summary>
			private void ReplaceHistoryViewNavigation(MetadataClass cls, XmlNode historyNode, string attrName)
			{
				string refPath = XmlUtils.GetAttr(historyNode, attrName);

				if (string.IsNullOrEmpty(refPath))
					return;
				string[] refs = refPath.Split('.');
				
				for (int i = 0; i < refs.Length; i++)
				{
					string currentRef = refs[i];
					if (currentRef.Contains("_"))
					{
						//Поэлементная замена.
						refs[i] = MakeHistoryName(currentRef);
					}
				}
				XmlUtils.SetAttr(historyNode, attrName, string.Join(".", refs));
			}
			/// <summary>
			/// Recurses into every class referenced by this class's associations, by its owner
			/// associations and by its child refs; ProcessClass skips any already done.
			/// </summary>
			private void ProcessNearByClasses(string className, Dictionary<string, string> virtualPropertyNameMap)
			{
				MetadataClass currentClass = FClasses.Need(className);

				for (int i = 0; i < currentClass.Associations.Count; i++)
				{
					MetadataAssociation association = currentClass.Associations[i];
					for (int j = 0; j < association.Refs.Count; j++)
					{
						ProcessClass(association.Refs[j].RefClass, virtualPropertyNameMap);
					}
				}

				for (int i = 0; i < currentClass.Owners.Count; i++)
				{
					MetadataAssociation association = currentClass.Owners[i];
					for (int j = 0; j < association.Refs.Count; j++)
					{
						ProcessClass(association.Refs[j].RefClass, virtualPropertyNameMap);
					}
				}

				for (int i = 0; i < currentClass.Childs.Count; i++)
				{
					ProcessClass(currentClass.Childs[i].ChildClass, virtualPropertyNameMap);
				}
			}
			/// <summary>
			/// Walks one dotted path segment by segment. A property with an association branches
			/// into each referenced class as a "link" step. A child class name steps into that
			/// child as a "parent" step, recorded with the child's aggregation property name. The
			/// path ends when segments run out or an empty segment is met. A segment that matches
			/// neither is dropped silently.
			/// </summary>
			private void ProcessLinkPath(MetadataClass obnodexClass, string[] linkPath, int index, LinkPathPart currentLinkPart, string infoClassName)
			{
				if (index > linkPath.Length - 1 || linkPath[index] == "")
				{
					List<LinkPartWithInfoClassName> linkPathes;
					if (!FLinkPaths.TryGetValue(obnodexClass.Name, out linkPathes) || linkPathes == null)
					{
						linkPathes = new List<LinkPartWithInfoClassName>();
						// Creates the list on first use, or when a null list was stored.
						FLinkPaths[obnodexClass.Name] = linkPathes;
					}
					linkPathes.Add(new LinkPartWithInfoClassName(infoClassName, currentLinkPart));
				}
				else
				{
							
					string propertyName = linkPath[index];
					MetadataProperty property = obnodexClass.Properties.Find(propertyName);
					if (property != null)
					{
						MetadataAssociation association = property.Association;
						for (int i = 0; i < association.Refs.Count; i++)
						{
							MetadataClass currentClass = association.Refs[i].RefClass;
							// Each step records the class it leaves and points back to the
							// previous step, so the chain reads from the end of the path to its
							// start.
							LinkPathPart part = new LinkPathPart(obnodexClass, propertyName, "link", currentLinkPart);
							ProcessLinkPath(currentClass, linkPath, index + 1, part, infoClassName);
						}
					}
					else
					{
						MetadataChildRef childRef = obnodexClass.Childs.Find(obnodexClass.Metadata.Classes.Find(propertyName));
						if (childRef != null)
						{
							MetadataClass currentClass = childRef.ChildClass;
							string currentName = childRef.AggregationRef.Association.Property.Name;

							LinkPathPart part = new LinkPathPart(obnodexClass, currentName, "parent", currentLinkPart);
							ProcessLinkPath(currentClass, linkPath, index + 1, part, infoClassName);
						}
					}
				}
			}
			private void ProcessLinkPaths(string className)
			{
				XmlNode classNode = GetClassNode(className);
				foreach (XmlNode linkPathNode in classNode.SelectNodes("track-changes"))
				{
					string infoClassName = XmlUtils.GetAttr(linkPathNode,  HistoryUtils.InfoPropertyName);
					if (infoClassName == "")
					{
						infoClassName = HistoryUtils.DefaultInfoClass;
					}
					// An empty text becomes a single empty segment. That ends the path at once
					// with a null step, so Generate sets the info class on the class's own history
					// node.
					string[] linkPath = linkPathNode.InnerText.Trim().Split('.');
					ProcessLinkPath(FClasses.Need(className), linkPath, 0, null, infoClassName);
				}
			}

			/// <summary>
			/// For each built-in aggregation, maps every user field of the child to its history
			/// name. For example, key "Doc.Line_Sum" maps to "LineHistory_Sum". A repeated key
			/// makes Dictionary.Add throw.
			/// </summary>
			private Dictionary<string, string> CollectVirtualProperties()
			{
				Dictionary <string, string> result = new Dictionary<string, string>();
				foreach (MetadataClass cls in FClasses)
				{
					foreach (MetadataChildRef childRef in cls.Childs)
					{
						if (childRef.AggregationRef.AggregationBuiltIn)
						{
							foreach (MetadataProperty childProperty in childRef.ChildClass.Properties)
							{
								if (childProperty.IsUserField)
									result.Add(cls.Name + "." + childProperty.Class.IdentName + "_" + childProperty.Name, MakeHistoryName(childProperty.Class.IdentName) + "_" + childProperty.Name);
							}
						}
					}
				}
				return result;
			}
			
			/// <summary>
			/// A singly linked list node for one step of a tracked path; Prev points to the step
			/// nearer the path's start.
			/// </summary>
			class LinkPathPart
			{
				public readonly MetadataClass ObnodexClass;
				public readonly string PropertyName;
				public readonly string Kind;
				public readonly LinkPathPart Prev;
				public LinkPathPart(MetadataClass obnodexClass, string propertyName, string kind, LinkPathPart prev)
				{
					ObnodexClass = obnodexClass;
					PropertyName = propertyName;
					Kind = kind;
					Prev = prev;
				}
				/// <summary>
				/// Returns the new element, so the next step (the earlier one) is nested inside it.
				/// </summary>
				public XmlNode ToXml(XmlNode parent)
				{
					XmlNode result = XmlUtils.AppendElement(parent, "history-linked-class");
					XmlUtils.SetAttr(result, "name", ObnodexClass.Name);
					XmlUtils.SetAttr(result, "property", PropertyName);
					XmlUtils.SetAttr(result, "kind", Kind);
					return result;
				}
			}
            class LinkPartWithInfoClassName
			{
			    public readonly string InfoClassName;
                public readonly LinkPathPart TopPart;

			    public LinkPartWithInfoClassName(string infoClassName, LinkPathPart topPart)
			    {
			        InfoClassName = infoClassName;
			        TopPart = topPart;
			    }
			}

			/// <summary>
			/// Emits one copy of the deny element per class, with the class attribute set to the
			/// dotted path of history names. For example, root R with child C gives "RHistory" and
			/// then "RHistory.CHistory".
			/// </summary>
			private void ProcessDeny(MetadataClass cls, XmlNode deniesElement, string parentPath)
			{
				string path = parentPath == string.Empty ? string.Empty : parentPath + ".";

				string currClassName = MakeHistoryName(cls.Name);
				path += currClassName;
				 
				// The element is appended before the cycle check, so the repeated class on a
				// circular path still gets a rule, but its children are not visited.
				XmlNode result = FHistoryRoot.AppendChild(FHistoryRoot.OwnerDocument.ImportNode(deniesElement, true));
				XmlUtils.SetAttr(result, "class", path);
				
				// At the root, parentPath is empty and splits into one empty name, which never
				// matches.
				foreach (string className in parentPath.Split('.'))
				{
					if (className == currClassName)
						return;// Найден круговой путь.
				}
				
				for (int i = 0; i < cls.Childs.Count; i++)
				{
					ProcessDeny(cls.Childs[i].ChildClass, deniesElement, path);
				}
			}

			/// <summary>
			/// The order is: document setup, virtual property map, class cloning, link path output,
			/// then common resource nodes. Link paths can only be written after every class node
			/// exists.
			/// </summary>
			public string Generate()
			{
				XmlDocument result = new XmlDocument();
				// The result is returned as a string, so this encoding appears only in the
				// declaration.
				result.AppendChild(result.CreateProcessingInstruction("xml", "version='1.0' encoding='windows-1251'"));
				result.AppendChild(result.CreateElement("obnodex"));
				FHistoryRoot = result.DocumentElement;
				XmlUtils.SetAttr(FHistoryRoot, "xml-builder-skin", "obnodex");
				
				Dictionary<string, string> virtualPropertyNameMap = CollectVirtualProperties(); 
				foreach (MetadataClass cls in FClasses)
				{
					if (!HistoryUtils.SupportsHistory(cls))
						continue;
					ProcessClass(cls, virtualPropertyNameMap);
				}
				foreach (string topLevelClassName in FLinkPaths.Keys)
				{
					string historyTopLevelClassName = MakeHistoryName(topLevelClassName);
					XmlNode historyNode = FHistoryNodes[historyTopLevelClassName];
					// Each path becomes a chain of nested history-linked-class elements under the
					// end class. The innermost element is the declaring class, and it receives the
					// info class.
					foreach (LinkPartWithInfoClassName linkPathInfo in FLinkPaths[topLevelClassName])
					{
						LinkPathPart linkPart = linkPathInfo.TopPart;
						string infoClassName = linkPathInfo.InfoClassName;
						XmlNode partNode = historyNode;
						while (linkPart != null)
						{
							partNode = linkPart.ToXml(partNode);
							linkPart = linkPart.Prev;
						}
						XmlUtils.SetAttr(partNode, HistoryUtils.InfoPropertyName, infoClassName);
					}
				}

				// Shared history definitions are appended last, after all per-class nodes.
				XmlDocument commonHistoryStuff = new XmlDocument();
				using (Stream stream = GetExecutingAssemblyResource("ObnoDexHistory.HistoryCommon.xml"))
					commonHistoryStuff.Load(stream);
				foreach (XmlNode node in commonHistoryStuff.DocumentElement.ChildNodes)
				{
					FHistoryRoot.AppendChild(FHistoryRoot.OwnerDocument.ImportNode(node, true));
				}
				return result.OuterXml;
			}
		}

		private class HistoryTablesInitializer
		{
			private readonly DataApplication FApp;

			public HistoryTablesInitializer(DataApplication app)
			{
				FApp = app;
			}
			private static string SquareBrackets(string dbEntityName)
			{
				return "[" + dbEntityName + "]";
			}
			/// <summary>
			/// Bracket-quotes and joins the data field names. An empty list yields two single
			/// quotes, so the select list is never blank.
			/// </summary>
			private static string PropertyListToSqlString(IList<MetadataProperty> props)
			{
				if (props.Count == 0)
				{
					return "''";
				}
				string result = SquareBrackets(props[0].DataField);
				for (int i = 1; i < props.Count; i++)
				{
					result += ", " + SquareBrackets(props[i].DataField);
				}
				return result;
			}
			/// <summary>
			/// Builds aligned column lists: the actual non-id fields plus the id, against the
			/// same-named history fields plus the actual-object column and the history id. The
			/// history list is one longer, and that last slot is filled with a generated id. Only
			/// rows whose id is absent from the history table's actual-object column are read, so
			/// running this again copies only missing rows.
			/// </summary>
			private void CopyActualDataToHistoryTable(MetadataClass cls, InitHistoryTablesProcessingDelegate processing)
			{
				MetadataClass historyClass = HistoryUtils.GetHistoryClass(cls);
				List<MetadataProperty> actualProperties = new List<MetadataProperty>();
				List<MetadataProperty> historyProperties = new List<MetadataProperty>();
				for (int i = 0; i < cls.Properties.Count; i++)
				{
					MetadataProperty actualProperty = cls.Properties[i];
					if (!actualProperty.IsId)
					{
						actualProperties.Add(actualProperty);
						historyProperties.Add(historyClass.Properties.Need(actualProperty.Name));
					}
				}
				actualProperties.Add(cls.IDProperty);
				historyProperties.Add(historyClass.Properties.Need(HistoryUtils.HistoryPropertyName_ActualObject));
		        historyProperties.Add(historyClass.IDProperty);

		        const string query = 
					"SELECT {0} "
					+ "FROM [{1}] "
					+ "WHERE [{2}] NOT IN "
					+ "(SELECT [{3}] FROM [{4}])";

				using (DataSession session = FApp.CreateSession())
				{
					
					int rowCount = 0;
					// Rows are buffered until the estimated size passes this threshold, then
					// written and the buffer is replaced.
					const int hundredMB = 100000000; // 100 МБ, может даже 100 МБ - это слишко мало для, но пусть пока будет так
					int currSize = 0;
					List<object[]> bufferedList = new List<object[]>();

					using (InDbCommand command = session.Db.CreateCommand(string.Format(query, PropertyListToSqlString(actualProperties), cls.DataTable, cls.IDProperty.DataField, HistoryUtils.HistoryPropertyName_ActualObject, historyClass.DataTable)))
					using (IDataReader reader = command.ExecuteReader())
					{
						object[] valueBuffer = new object[actualProperties.Count];
						bool showedStage = false;
						while (reader.Read())
						{
							if (!showedStage)
							{
								processing("  Загрузка исходных объектов для создания отсутствующих архивных копий.");
								showedStage = true;
							}
							object[] newRow = new object[actualProperties.Count + 1]; // +1 потому что exact id
							reader.GetValues(valueBuffer);
							for (int j = 0; j < actualProperties.Count; j++)
							{
								object value = valueBuffer[j];
								currSize += GetValueSizeInBytes(value);
								newRow[j] = value;
							}
							bufferedList.Add(newRow);

							// Progress is reported every 10000 buffered rows, counting the rows
							// already flushed.
							if (bufferedList.Count % 10000 == 0)
							{
								processing(string.Format("  Загружено {0}.", rowCount + bufferedList.Count));
							}

							if (currSize > hundredMB)
							{
								CreateNewHistoryObjects(historyProperties, historyClass, processing, session, bufferedList, rowCount);
								// rowCount keeps a running total across flushes, used only in
								// progress messages.
								rowCount += bufferedList.Count;
								bufferedList = new List<object[]>();
								currSize = 0;
							}
						}
					}

					if (bufferedList.Count > 0)
					{
						CreateNewHistoryObjects(historyProperties, historyClass, processing, session, bufferedList, rowCount);
					}
				}
			}

			/// <summary>
			/// Gives a rough size: two bytes per string character, the length of a byte array, zero
			/// for null or DBNull, and 8 for anything else.
			/// </summary>
			private static int GetValueSizeInBytes(object value)
			{
				if (value == null || value == DBNull.Value)
				{
					return 0;
				}

				string valueString = value as string;
				if (valueString != null)
				{
					return valueString.Length * 2;
				}

				byte[] valueByteArray = value as byte[];
				if (valueByteArray != null)
				{
					return valueByteArray.Length;
				}

				return 8; // посчитаем, что max из всего остального - 8 байт
			}

			/// <summary>
			/// Inserts the buffered rows in a separate session under the same user account. The
			/// parameter types come from the history fields, and there is one placeholder per
			/// field; three fields give "?, ?, ?". Ids are generated in one call for the whole
			/// batch.
			/// </summary>
			private void CreateNewHistoryObjects(
				List<MetadataProperty> historyProperties, 
				MetadataClass historyClass, 
				InitHistoryTablesProcessingDelegate processing, 
				DataSession session, 
				List<object[]> actualObjects,
				int rowCount)
			{

				DataType[] historyPropertyTypes = new DataType[historyProperties.Count];
				string questionMarks = string.Empty;
				for (int i = 0; i < historyProperties.Count; i++)
				{
					historyPropertyTypes[i] = historyProperties[i].DataType;
					questionMarks = i == 0 ? "?" : questionMarks + ", ?";
				}

				string insert = string.Format(
					"INSERT INTO [{0}] ({1}) VALUES ({2})",
					historyClass.DataTable,
					PropertyListToSqlString(historyProperties),
					questionMarks);
				using (DataSession newHistoryObjectsSession = FApp.CreateSession(session.UserAccount))
				using (InDbCommand insertValues = newHistoryObjectsSession.Db.CreateCommand(insert, historyPropertyTypes))
				{
					DataId[] ids = newHistoryObjectsSession.GenerateIds(actualObjects.Count);

					processing("  Создание отсутствующих архивных копий.");
					for (int i = 0; i < actualObjects.Count; i++)
					{
						object[] row = actualObjects[i];
						// The last history column is the history id, and its index equals the
						// number of actual columns, which is the extra slot reserved in each row.
						row[historyProperties.Count - 1] = ids[i];
						insertValues.Execute(row);

						if (i != 0 && i % 10000 == 0)
						{
							processing(string.Format("  Создано {0}.", i + rowCount));
						}
					}
				}
			}
			/// <summary>
			/// For each non-selector link property whose target class supports history, rewrites
			/// link values in this class's history table. A value that is still the id of an actual
			/// row becomes the id of that row's archive copy whose end date is null. When the
			/// association has a selector, the update is limited to rows whose selector equals this
			/// ref's value.
			/// </summary>
			private void UpdateActualLinksToHistoryLinks(MetadataClass cls)
			{
				MetadataClass historyClass = HistoryUtils.GetHistoryClass(cls);
				using (DataSession session = FApp.CreateSession())
				{
					for (int i = 0; i < cls.Properties.Count; i++)
					{
						MetadataProperty property = cls.Properties[i];
						if (!property.IsLink || property.IsSelector)
						{
							continue;
						}
						MetadataAssociation association = property.Association;
						for (int j = 0; j < association.Refs.Count; j++)
						{
							MetadataAssociationRef assocRef = association.Refs[j];
							if (!HistoryUtils.SupportsHistory(assocRef.RefClass))
							{
								continue;
							}
							MetadataClass historyRefClass = HistoryUtils.GetHistoryClass(assocRef.RefClass);
							string actualLinkToHistory =
								"UPDATE [{0}] "
								+ "SET [{1}] = " 
								+ " (SELECT [{2}] FROM [{3}] H WHERE H.[{4}] = [{0}].[{1}] AND H.[{6}] IS NULL) "
								+ " WHERE [{1}] IN (SELECT [{2}] FROM [{5}]) ";
							string query = string.Format(actualLinkToHistory,
								historyClass.DataTable, 
								property.DataField,
								historyRefClass.IDProperty.DataField,
								historyRefClass.DataTable,
								HistoryUtils.HistoryPropertyName_ActualObject,
								assocRef.RefClass.DataTable,
								HistoryUtils.HistoryPropertyName_EndDate);
							DataType[] parameterTypes = new DataType[0];
							object[] parameterValues = new object[0];
							if (association.Selector != null)
							{
								query += string.Format(" AND [{0}] = ?", association.Selector.DataField);
								parameterTypes = new DataType[] { association.Selector.DataType };
								parameterValues = new object[] { assocRef.SelectorValue };
							}

							using (InDbCommand comm = session.Db.CreateCommand(query, parameterTypes))
							{
								comm.Execute(parameterValues);
							}
						}
					}
				}
			}
			/// <summary>
			/// All classes are copied before any links are rewritten, so every referenced archive
			/// copy already exists when the UPDATE subqueries run. The first loop only counts
			/// classes for the "[n of total]" messages.
			/// </summary>
			public void InitHistoryTables(InitHistoryTablesProcessingDelegate processing)
			{
				processing("Создание отстутсвующих архивных копий.");

				int totalClsCount = 0;
				MetadataClassList allClasses = FApp.Metadata.Classes;

				foreach (MetadataClass cls in allClasses)
				{
					if (!HistoryUtils.SupportsHistory(cls))
						continue;

					totalClsCount++;
				}
				
				int currClsCount = 0;
				foreach (MetadataClass cls in allClasses)
				{
					if (!HistoryUtils.SupportsHistory(cls))
						continue;

					currClsCount++;
					processing(string.Format("Создание архивных копий для класса {0}. [{1} из {2}]", cls.Name, currClsCount, totalClsCount));
					CopyActualDataToHistoryTable(cls, processing);
					GC.Collect();
				}


				processing("Установка связей в архивных копиях.");

				currClsCount = 0;
				foreach (MetadataClass cls in allClasses)
				{
					if (!HistoryUtils.SupportsHistory(cls))
						continue;

					currClsCount++;
					processing(string.Format("Установка связей в архивных копиях для класса {0}. [{1} из {2}]", cls.Name, currClsCount, totalClsCount));
					UpdateActualLinksToHistoryLinks(cls);
				}
			}
		}

		public delegate void DataObjectVisiter<in T>(DataObject anObject, T param);
		/// <summary>
		/// Visits in pre-order. Each child list is copied into an array before recursing, so the
		/// recursion walks a snapshot taken before the children are visited.
		/// </summary>
		public static void VisitObjectWithChildren<T>(DataObject obj, DataObjectVisiter<T> visit, T param = default(T))
		{
			visit(obj, param);
			for (int i = 0; i < obj.Class.Childs.Count; i++)
			{
				DataObjectChildList childs = obj.GetChilds(obj.Class.Childs[i]);
				DataObject[] childArray = new DataObject[childs.Count];
				for (int j = 0; j < childs.Count; j++)
				{
					childArray[j] = childs[j];
				}
				for (int j = 0; j < childArray.Length; j++)
				{
					VisitObjectWithChildren(childArray[j], visit, param);
				}
			}
		}
		/// <summary>
		/// Returns the same kind of snapshot for one child ref.
		/// </summary>
		public static DataObject[] GetChildrenArray(DataObject parent, MetadataChildRef childRef)
		{
			DataObjectChildList childs = parent.GetChilds(childRef);
			DataObject[] result = new DataObject[childs.Count];
			for (int i = 0; i < childs.Count; i++)
			{
				result[i] = childs[i];
			}
			return result;
		}

		public static void StampBeginDate(DataObject historyObject, DateTime beginDate)
		{
			historyObject[HistoryPropertyName_BeginDate].UntypedValue = beginDate;
		}
		/// <summary>
		/// Writes the end date only when none is set, so the first end date stamped is kept.
		/// </summary>
		public static void StampEndDate(DataObject historyObject, DateTime endDate)
		{
			if (historyObject[HistoryPropertyName_EndDate].IsNull)
			{
				historyObject[HistoryPropertyName_EndDate].UntypedValue = endDate;
			}
		}

		/// <summary>
		/// Copies data properties by name; the archive class must have a property of the same name
		/// for each one, as the cloned metadata provides.
		/// </summary>
		internal static void UpdateCurrentArcCopyDataValues(DataObject actual, DataObject arcCopy)
		{
			MetadataPropertyList actualProperties = actual.Class.Properties;
			for (int i = 0; i < actualProperties.Count; i++)
			{
				MetadataProperty property = actualProperties[i];
				if (!property.IsData)
					continue;
				arcCopy[property.Name].UntypedValue = actual[property.Name].UntypedValue;
			}
		}

		/// <summary>
		/// Adds an info link in the storage's session that points at the archive copy by class name
		/// and id string. The info class comes from the copy's class attribute, and the linked and
		/// info ids are left empty.
		/// </summary>
		internal static void CreateArcCopyInfo(DataObject currentArcCopy)
		{
			DataSession mainSession = currentArcCopy.Storage.Session;
			
			XmlNode metadataClassNode = currentArcCopy.Class.SourceNode;
			string infoClass = XmlUtils.GetAttr(metadataClassNode, HistoryUtils.InfoPropertyName);
			
			DataObject infoLink = mainSession[HistoryUtils.InfoLinkClass].AddNew();
			infoLink["TargetClass"].UntypedValue = currentArcCopy.Class.Name;
			infoLink["TargetID"].UntypedValue = currentArcCopy.Id.ToString();
			infoLink["LinkedClass"].Clear();
			infoLink["LinkedID"].Clear();
			infoLink["InfoClass"].UntypedValue = infoClass;
			infoLink["InfoID"].Clear();
		}
		/// <summary>
		/// Copies data and link values except selectors and the property that ties the object to
		/// its parent. It then recurses into current children, meaning those whose end date is null
		/// and whose actual object still resolves.
		/// </summary>
		internal static void CopyCurrentArcCopyToNewArcCopy(DataObject currentArcCopy, DataObject newArcCopy, MetadataProperty parentProperty)
		{
			foreach (MetadataProperty property in currentArcCopy.Class.Properties)
			{
				if ((property.IsData || property.IsLink) && !property.IsSelector && property != parentProperty)
				{
					newArcCopy[property].UntypedValue = currentArcCopy[property].UntypedValue;
				}
			}
			foreach (MetadataChildRef childRef in currentArcCopy.Class.Childs)
			{
				DataObjectChildList currentChilds = currentArcCopy.GetChilds(childRef);
				DataObjectChildList newChilds = newArcCopy.GetChilds(childRef);
				// For each child ref, the excluded property becomes the aggregation property that
				// ties those children to this object.
				parentProperty = childRef.AggregationRef.Association.Property;
				for (int i = 0; i < currentChilds.Count; i++)
				{
					DataObject child = currentChilds[i];
					if (!child[HistoryUtils.HistoryPropertyName_EndDate].IsNull)
					{
						continue;
					}
					if (FindActualObject(child) != null)
					{
						CopyCurrentArcCopyToNewArcCopy(child, newChilds.AddNew(), parentProperty);
					}
				}
			}
		}
	}
}
