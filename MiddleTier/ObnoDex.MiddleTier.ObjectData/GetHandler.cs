using System;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ObnoDex.MiddleTier.ObjectData
{
	[ComVisible(false)]
	public class GetHandler : MethodHandler
	{
		/// <summary>
		/// The values are bit flags and may be combined. The default request uses
		/// IncludeLinkObjectViews | IncludeAggregations, without binaries.
		/// </summary>
		[Flags]
		public enum GetOptions
		{
			IncludeLinkObjectViews = 0x01,
			IncludeAggregations = 0x02,
			IncludeBinary = 0x04
		}

		private static bool IncludeBinary(GetOptions options)
		{
			return (options & GetOptions.IncludeBinary) != 0;
		}

		private static bool IncludeAggregations(GetOptions options)
		{
			return (options & GetOptions.IncludeAggregations) != 0;
		}

		private static bool IncludeLinkObjectViews(GetOptions options)
		{
			return (options & GetOptions.IncludeLinkObjectViews) != 0;
		}

		/// <summary>
		/// Builds the load plan with the same filters FillObjectElement applies later, so
		/// QueryObject loads what will be output. objectClassPath is a dot-separated chain of class
		/// names starting at the root class.
		/// </summary>
		private LoadPlan GetLoadPlan(DataSession session, MetadataClass metaClass, string objectClassPath, string propertyNames, string objectViewName, GetOptions options)
		{
			LoadPlan loadPlan = new LoadPlan(metaClass);
			string[] objectClassPathParts = objectClassPath.Split('.');
			// For "Order.Line" the parent class is Order. A single-segment path has no parent.
			MetadataClass parentObjectClass = objectClassPathParts.Length == 1 ? null : NeedMetadataClass(objectClassPathParts[objectClassPathParts.Length - 2]);
			if (PropertyOperationEnabled(objectClassPath, "*", PropertyOperation.Get))
			{
				MetadataProperty[] properties = GetProperties(metaClass, propertyNames);

				foreach (MetadataProperty property in properties)
				{
					// The property pointing back to the parent is skipped, so the child does not
					// reload its parent.
					if (IsAggregationTo(property, parentObjectClass))
						continue;

					if (!PropertyOperationEnabled(objectClassPath, property.Name, PropertyOperation.Get))
						continue;

					if (IsBinary(property) && !IncludeBinary(options))
						continue;

					if (property.IsLink)
					{
						foreach (MetadataAssociationRef reference in property.Association.Refs)
						{
							LoadPlan referenceLoadPlan = new LoadPlan(reference.RefClass);

							if (IncludeLinkObjectViews(options))
								referenceLoadPlan.EnsureObjectView(reference.AssociationObjectView, session);

							loadPlan.EnsureAssociationRef(reference, referenceLoadPlan);
						}
					}
					else if (IsAutoLoad(property))
						loadPlan.EnsureDataProperty(property);
				}
			}
			if (IncludeAggregations(options))
			{
				foreach (XmlElement aggregationElement in metaClass.SourceNode.SelectNodes("aggregation"))
				{
					// A missing aggregation-type means "attribute". "part" aggregations get no
					// children, matching AppendChildren, which outputs only their aggregation
					// node.
					string aggregationType = GetAttribute(aggregationElement, "aggregation-type", "attribute");
					if (aggregationType == "part")
						continue;

					string childClassName = NeedAttribute(aggregationElement, "ref-class");
					// This guard stops self-nesting. From "Folder", the child path "Folder.Folder"
					// is planned, but at "Folder.Folder" the count is 2, so descent stops.
					// AppendChildren has no such limit and relies on FProcessedObjects instead.
					int childClassRepeatCount = 0;
					for (int j = 0; j < objectClassPathParts.Length; j++)
						if (objectClassPathParts[j] == childClassName)
							childClassRepeatCount++;

					if (childClassRepeatCount >= 2)
						continue;

					string childClassPath = objectClassPath + "." + childClassName;
					if (!ClassOperationEnabled(childClassPath, ClassOperation.Get))
						continue;

					string childObjectViewName = GetAttribute(aggregationElement, "ref-object-view", "default");

					MetadataChildRef childReference = metaClass.Childs.Need(childClassName);

					// Child plans always use "*" for properties and pass the aggregation's object
					// view, or "default".
					LoadPlan childLoadPlan = GetLoadPlan(Session, childReference.ChildClass, childClassPath, "*", childObjectViewName, options);
					loadPlan.EnsureChildRef(childReference, childLoadPlan);
				}
			}

			return loadPlan;
		}

		/// <summary>
		/// The key is "Class:Id". The dictionary is shared for the whole request, so an object
		/// reached twice in the tree gets its children only the first time.
		/// </summary>
		readonly Dictionary<string, DataObject> FProcessedObjects = new Dictionary<string, DataObject>();

		/// <summary>
		/// The class and id attributes are required. The plan preloads the tree in one query before
		/// FillObjectElement walks it with the same options.
		/// </summary>
		public override void HandleRequest()
		{
			DataObject rootObject = Session[NeedRequestAttribute("class")][new DataId(NeedRequestAttribute("id"))];
			Session[NeedRequestAttribute("class")]
					.QueryObject(
							GetLoadPlan(Session, rootObject.Class, rootObject.Class.Name, "*", "default", GetOptions.IncludeLinkObjectViews | GetOptions.IncludeAggregations)
							, new DataId(NeedRequestAttribute("id")));
			FillObjectElement(Response, rootObject.Class.Name, rootObject, "*", "default", GetOptions.IncludeLinkObjectViews | GetOptions.IncludeAggregations);
		}

		private static bool IsAggregationTo(MetadataProperty property, MetadataClass parentClass)
		{
			return property.IsAggregation && property.Association.Refs.Find(parentClass) != null;
		}

		private void FillObjectElement(XmlElement objectElement, string objectClassPath, DataObject objectData, string propertyNames, string objectViewName, GetOptions options)
		{
			// A missing object shows up as IsError and aborts the whole response.
			if (objectData.IsError)
				throw new ObnoDexException(string.Format("Не найден объект \"{0}[{1}]\".", objectData.Class.Name, objectData.Id));

			string objectDataPath = objectData.Class.Name + ":" + objectData.Id;
			string[] objectClassPathParts = objectClassPath.Split('.');
			bool isTopLevelObject = objectClassPathParts.Length == 1;
			MetadataClass parentObjectClass = isTopLevelObject ? null : NeedMetadataClass(objectClassPathParts[objectClassPathParts.Length - 2]);
			// Root and permission checks apply only to the top-level object, and only when
			// validation is requested. Nested objects are filtered by the ClassOperationEnabled
			// checks in AppendChildren.
			if (isTopLevelObject)
			{
				if (NeedValidation())
				{
					if (!objectData.Class.IsRoot)
						throw new ObnoDexException(string.Format("Класс \"{0}\" не является корневым.", objectData.Class.Name));

					if (!ClassOperationEnabled(objectClassPath, ClassOperation.Get))
						throw new ObnoDexException(string.Format("Нет прав на получение данных класса \"{0}\".", objectClassPath));
				}
			}

			objectElement.SetAttribute("class", objectData.Class.Name);
			objectElement.SetAttribute("id", objectData.Id + "");

			if (PropertyOperationEnabled(objectClassPath, "*", PropertyOperation.Get))
			{
				MetadataProperty[] properties = GetProperties(objectData.Class, propertyNames);
				foreach (MetadataProperty property in properties)
				{
					if (IsAggregationTo(property, parentObjectClass))
						continue;

					if (!PropertyOperationEnabled(objectClassPath, property.Name, PropertyOperation.Get))
						continue;
					AppendPropertyElement(objectElement, objectData, property, options);
				}
			}

			// A repeated object still gets its properties and view, but no children. This is what
			// ends recursion through cyclic aggregations.
			bool objectHasAlreadyBeenProcessed = FProcessedObjects.ContainsKey(objectDataPath);
			if (!objectHasAlreadyBeenProcessed)
			{
				FProcessedObjects.Add(objectDataPath, objectData);
				if (IncludeAggregations(options))
					AppendChildren(objectElement, objectClassPath, objectData, options);
			}

			AppendVirtualProperties(objectElement, objectData.Class);

			// For a repeated object the view is wrapped in a bordered block followed by a warning.
			// The warning appears even when the view itself is not permitted.
			string objectHtmlView = string.Empty;
			if (objectHasAlreadyBeenProcessed)
				objectHtmlView = "<div style='border: 1px solid red; background: pink;'><div style='background: white;'>";
			if(ObjectViewOperationEnabled(objectClassPath, objectViewName, ObjectViewOperation.Get))
				objectHtmlView += objectData.GetView(objectViewName);
			if (objectHasAlreadyBeenProcessed)
				objectHtmlView += "</div><div style='background:red; color: yellow; font-weight: bold;'>ВНИМАНИЕ</div>Объект повторно присутствует в дереве объектов<br>(обнаружена рекурсия вложенных объектов).<br>Это может вызвать проблемы при выполнении некоторых функций.<br>Обратитесь к администратору для разрешения проблемы.</div>";
			// No text node is added when there is neither a permitted view nor a warning.
			if (!string.IsNullOrEmpty(objectHtmlView))
				objectElement.AppendChild(CreateResponseText(objectHtmlView));
		}

		/// <summary>
		/// A missing auto-load means "true". Any value other than the exact string "true" disables
		/// it.
		/// </summary>
		private static bool IsAutoLoad(MetadataProperty property)
		{
			return GetAttribute((XmlElement)property.SourceNode, "auto-load", "true") == "true";
		}

		/// <summary>
		/// Null values produce no element at all. Binary properties are dropped unless
		/// IncludeBinary is set, the same as in GetLoadPlan.
		/// </summary>
		private void AppendPropertyElement(XmlElement objectElement, DataObject objectData, MetadataProperty property, GetOptions options)
		{
			if (IsBinary(property) && !IncludeBinary(options))
				return;

			if (objectData[property].IsNull)
				return;

			if (property.IsLink)
				AppendLinkPropertyElement(objectElement, objectData, property, IncludeLinkObjectViews(options));
			else if (IsAutoLoad(property))
				AppendDataPropertyElement(objectElement, objectData, property);
		}

		/// <summary>
		/// Копирует в элемент заданные атрибуты исходного элемента, если они заданы
		/// </summary>
		/// <param name="element">элемент, в который копируются атрибуты</param>
		/// <param name="sourceElement">элемент, из которого копируются атрибуты</param>
		/// <param name="attributeNames">названия копируемых атрибутов</param>
		private static void SetAttributesIfExists(XmlElement element, XmlElement sourceElement, params string[] attributeNames)
		{
			foreach (string attributeName in attributeNames)
			{
				string attributeValue = GetAttribute(sourceElement, attributeName, null);
				if (!string.IsNullOrEmpty(attributeValue))
					element.SetAttribute(attributeName, attributeValue);
			}
		}

		/// <summary>
		/// Копирует в элемент обязательные атрибуты исходного элемента
		/// </summary>
		/// <param name="element">элемент, в который копируются атрибуты</param>
		/// <param name="sourceElement">элемент, из которого копируются атрибуты</param>
		/// <param name="attributeNames">названия копируемых атрибутов</param>
		private static void SetNeededAttributes(XmlElement element, XmlElement sourceElement, params string[] attributeNames)
		{
			foreach (string attributeName in attributeNames)
				element.SetAttribute(attributeName, NeedAttribute(sourceElement, attributeName));
		}

		/// <summary>
		/// Every permitted aggregation gets an element, "part" ones included, but only non-part
		/// ones get objects. A missing required attribute makes NeedAttribute throw.
		/// </summary>
		private void AppendChildren(XmlNode parentObjectElement, string parentObjectClassPath, DataObject parentObjectData, GetOptions options)
		{
			foreach (XmlElement aggregationElement in parentObjectData.Class.SourceNode.SelectNodes("aggregation"))
			{
				string childClassName = NeedAttribute(aggregationElement, "ref-class");
				string childClassPath = parentObjectClassPath + "." + childClassName;
				if (!ClassOperationEnabled(childClassPath, ClassOperation.Get))
					continue;
				XmlElement aggregationNode = parentObjectElement.AppendElement("aggregation");
				aggregationNode.SetAttribute("ref-class", childClassName);
				SetNeededAttributes(
					aggregationNode, aggregationElement
					, "role"
					, "ref-property"
					, "is-built-in"
					, "role-caption"
					, "role-list-caption");
				SetAttributesIfExists(
					aggregationNode, aggregationElement
					, "cardinality-min"
					, "cardinality-max");
				string childObjectViewName = GetAttribute(aggregationElement, "ref-object-view", "default");
				aggregationNode.SetAttribute("ref-object-view", childObjectViewName);
				string aggregationType = GetAttribute(aggregationElement, "aggregation-type", "attribute");
				aggregationNode.SetAttribute("aggregation-type", aggregationType);
				if (aggregationType == "part")
					continue;
				MetadataChildRef childReference = parentObjectData.Class.Childs.Need(childClassName);
				DataObjectChildList children = parentObjectData.GetChilds(childReference);
				children.Sort(GetChildrenSortOrder(childReference));
				for (int j = 0; j < children.Count; j++)
					FillObjectElement(aggregationNode.AppendElement("object"), childClassPath, children[j], "*", childObjectViewName, options);
			}
		}

		/// <summary>
		/// order-by is resolved in this order. First comes the parent reference property. For
		/// several refs or a selector, its case element for this parent class takes precedence.
		/// Next is the child class OrderBy, and finally "id".
		/// </summary>
		private static string GetChildrenSortOrder(MetadataChildRef childRef)
		{
			MetadataAssociationRef parentAssociationRef = childRef.AggregationRef;
			MetadataAssociation parentAssociation = parentAssociationRef.Association;
			XmlElement parentReferenceElement = (XmlElement)parentAssociation.Property.SourceNode;
			if (parentAssociation.Refs.Count > 1 || parentAssociation.Selector != null)
			{
				XmlElement parentReferenceLocalElement = (XmlElement)parentReferenceElement.SelectSingleNode("case[@ref-class='" + parentAssociationRef.RefClass.Name + "']");
				if (parentReferenceLocalElement != null)
					parentReferenceElement = parentReferenceLocalElement;
			}

			String orderBy = XmlUtils.GetAttr(parentReferenceElement, "order-by");
			if (string.IsNullOrEmpty(orderBy))
			{
				orderBy = childRef.ChildClass.OrderBy;
				if (string.IsNullOrEmpty(orderBy))
					orderBy = "id";
			}
			return RemovePropertySuffix(orderBy);
		}

		private void AppendVirtualProperties(XmlNode objectElement, MetadataClass objectClass)
		{
			XmlNodeList virtualProperties = objectClass.SourceNode.SelectNodes("property[@is-virtual='true']");
			for (int i = 0; i < virtualProperties.Count; i++)
			{
				XmlElement virtualProperty = (XmlElement)virtualProperties[i];
				string virtualName = NeedAttribute(virtualProperty, "name");
				string refProperty = NeedAttribute(virtualProperty, "virtual-ref-property");
				string aggregationRole = NeedAttribute(virtualProperty, "virtual-aggregation");
				
				string xPathToChildElement = string.Format("aggregation[@role='{0}']/object/{1}", aggregationRole, refProperty);
				XmlElement childElement = (XmlElement)objectElement.SelectSingleNode(xPathToChildElement);
				// For a repeated object no children were appended, so its virtual properties are
				// left out.
				if (childElement == null)
					continue;

				XmlElement element = CreateResponseElement(virtualName);
				CloneChildNodes(childElement, element);
				objectElement.AppendChild(element);
			}
		}
	}
}
