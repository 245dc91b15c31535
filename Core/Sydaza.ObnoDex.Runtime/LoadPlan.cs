using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// План загрузки: что загрузить вместе с объектами запроса (агрегаты и объекты по ссылкам, рекурсивно).
	/// Свойства объекта читаются всегда целиком, так что свойства и представления в плане ничего не меняют.
	/// Текстовая форма - XML-фрагмент: &lt;query-all-properties/&gt;, &lt;query-view name='...'/&gt;,
	/// &lt;Свойство/&gt; (у ссылки - вложенный план объекта по ссылке, атрибут query-all-properties='true'),
	/// &lt;IdentName дочернего класса&gt;план агрегатов&lt;/...&gt;.
	/// </summary>
	public class LoadPlan
	{
		private readonly MetadataClass FClass;
		private readonly Dictionary<MetadataChildRef, LoadPlan> FChildRefs = new Dictionary<MetadataChildRef, LoadPlan>();
		private readonly Dictionary<MetadataAssociationRef, LoadPlan> FAssociationRefs = new Dictionary<MetadataAssociationRef, LoadPlan>();

		public LoadPlan(MetadataClass metadataClass)
		{
			FClass = metadataClass;
		}

		/// <summary>Свойства читаются всегда все: отмечать нечего.</summary>
		public void EnsureDataProperty(MetadataProperty property)
		{
		}

		public void EnsureProperty(MetadataProperty property)
		{
		}

		public void EnsureChildRef(MetadataChildRef childRef, LoadPlan childPlan)
		{
			FChildRefs[childRef] = childPlan;
		}

		public void EnsureAssociationRef(MetadataAssociationRef associationRef, LoadPlan refPlan)
		{
			FAssociationRefs[associationRef] = refPlan;
		}

		/// <summary>Представление строится из свойств объекта при обращении: отмечать нечего.</summary>
		public void EnsureObjectView(object objectView, DataSession session)
		{
		}

		/// <summary>Загружает агрегаты и объекты по ссылкам, названные в плане.</summary>
		internal void Apply(IEnumerable<DataObject> objects)
		{
			foreach (KeyValuePair<MetadataChildRef, LoadPlan> child in FChildRefs)
				foreach (DataObject obj in objects)
					child.Value.Apply(obj.GetChilds(child.Key));
			foreach (KeyValuePair<MetadataAssociationRef, LoadPlan> reference in FAssociationRefs)
			{
				List<DataObject> linked = new List<DataObject>();
				foreach (DataObject obj in objects)
				{
					DataObject link = obj.GetLink(reference.Key.Association.Property);
					if (!link.IsNull && link.Class == reference.Key.RefClass && !link.IsError)
						linked.Add(link);
				}
				reference.Value.Apply(linked);
			}
		}

		internal static LoadPlan Parse(MetadataClass metadataClass, string text)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<plan>" + text + "</plan>");
			return Parse(metadataClass, document.DocumentElement);
		}

		private static LoadPlan Parse(MetadataClass metadataClass, XmlElement element)
		{
			LoadPlan result = new LoadPlan(metadataClass);
			foreach (XmlElement item in element.SelectNodes("*"))
			{
				if (item.Name == "query-all-properties" || item.Name == "query-view")
					continue;
				MetadataProperty property = metadataClass.Properties.Find(item.Name);
				MetadataChildRef childRef = metadataClass.Childs.FirstOrDefault(c => c.ChildClass.IdentName == item.Name);
				if (property != null && property.IsLink)
					foreach (MetadataAssociationRef reference in property.Association.Refs)
						result.EnsureAssociationRef(reference, Parse(reference.RefClass, item));
				else if (property == null && childRef != null)
					result.EnsureChildRef(childRef, Parse(childRef.ChildClass, item));
				else if (property == null)
					throw new ObnoDexException(string.Format("В плане загрузки класса \"{0}\" неизвестный элемент \"{1}\".", metadataClass.Name, item.Name));
			}
			return result;
		}
	}
}
