using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Виртуальное свойство представления: virtual-property[@name @navigation='Член.Свойство'] или
	/// virtual-property[@name @aggregation='КлассПотомка' @navigation='Свойство']. Член - свойство-ссылка
	/// или IdentName класса-потомка (SourceMember - MetadataAssociation или MetadataChildRef).
	/// </summary>
	public class MetadataVirtualProperty
	{
		internal MetadataVirtualProperty(MetadataClass cls, XmlNode node)
		{
			SourceNode = node;
			Name = XmlUtils.NeedAttr(node, "name");
			string navigation = XmlUtils.GetAttr(node, "navigation");
			string aggregation = XmlUtils.GetAttr(node, "aggregation", null);
			MetadataClass target;
			if (aggregation != null)
			{
				MetadataChildRef childRef = cls.Childs.Need(aggregation);
				SourceMember = childRef;
				target = childRef.ChildClass;
				RefMemberName = navigation;
			}
			else
			{
				int dot = navigation.IndexOf('.');
				string memberName = dot < 0 ? navigation : navigation.Substring(0, dot);
				RefMemberName = dot < 0 ? "" : navigation.Substring(dot + 1);
				MetadataProperty link = cls.Properties.Find(memberName);
				if (link != null && link.IsLink)
				{
					SourceMember = link.Association;
					target = link.Association.Refs.Count == 1 ? link.Association.Refs[0].RefClass : null;
				}
				else
				{
					MetadataChildRef childRef = cls.Childs.Need(memberName);
					SourceMember = childRef;
					target = childRef.ChildClass;
				}
			}
			RefMemberType = GetMemberType(target, RefMemberName);
		}

		private static MetadataClassMember GetMemberType(MetadataClass target, string memberName)
		{
			if (target == null || memberName.IndexOf('.') >= 0)
				return MetadataClassMember.Association;
			MetadataProperty property = target.Properties.Find(memberName);
			if (property != null)
				return property.IsLink ? MetadataClassMember.Association : MetadataClassMember.None;
			return target.ObjectViews.Find(memberName) != null ? MetadataClassMember.ObjectView : MetadataClassMember.ChildRef;
		}

		public string Name { get; private set; }
		public XmlNode SourceNode { get; private set; }
		/// <summary>MetadataAssociation или MetadataChildRef, через которые получается значение.</summary>
		public object SourceMember { get; private set; }
		public string RefMemberName { get; private set; }
		public MetadataClassMember RefMemberType { get; private set; }
	}
}
