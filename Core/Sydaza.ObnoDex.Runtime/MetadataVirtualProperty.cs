/*
 * Parses a virtual-property node into the member it reads through (SourceMember) and what it reads
 * on that member's class (RefMemberName, RefMemberType). The constructor first takes either the
 * aggregation and ref-property attributes or splits the navigation text. It then resolves the
 * first part to a link property's association or to a child reference. Last, it classifies the
 * rest against the target class.
 */
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Виртуальное свойство представления: virtual-property[@name @navigation='Член.Свойство'], где Член -
	/// свойство-ссылка или IdentName класса-потомка, или virtual-property[@name @aggregation='КлассПотомка'
	/// @ref-property='Свойство']; вместо свойства может быть задано представление @ref-view.
	/// SourceMember - MetadataAssociation или MetadataChildRef.
	/// </summary>
	public class MetadataVirtualProperty
	{
		internal MetadataVirtualProperty(MetadataClass cls, XmlNode node)
		{
			SourceNode = node;
			Name = XmlUtils.NeedAttr(node, "name");
			string aggregation = XmlUtils.GetAttr(node, "aggregation", null);
			string memberName = aggregation;
			RefMemberName = XmlUtils.GetAttr(node, "ref-property");
			if (aggregation == null)
			{
				string navigation = XmlUtils.NeedAttr(node, "navigation");
				int dot = navigation.IndexOf('.');
				// Example: navigation "Customer.Name" gives member "Customer" and RefMemberName
				// "Name"; "Customer" alone leaves RefMemberName as read from ref-property.
				memberName = dot < 0 ? navigation : navigation.Substring(0, dot);
				if (dot >= 0)
					RefMemberName = navigation.Substring(dot + 1);
			}
			// With aggregation set, no property is looked up, and the name goes to Childs.Need,
			// which throws if no child class matches.
			MetadataProperty link = aggregation == null ? cls.Properties.Find(memberName) : null;
			MetadataClass target;
			if (link != null && link.IsLink)
			{
				SourceMember = link.Association;
				// Only the first reference variant's class is taken as the target.
				target = link.Association.Refs[0].RefClass;
			}
			else
			{
				MetadataChildRef childRef = cls.Childs.Need(memberName);
				SourceMember = childRef;
				target = childRef.ChildClass;
			}
			if (RefMemberName == "" && XmlUtils.GetAttr(node, "ref-view", null) != null)
			{
				RefMemberName = XmlUtils.GetAttr(node, "ref-view");
				RefMemberType = MetadataClassMember.ObjectView;
			}
			else
				RefMemberType = GetMemberType(target, RefMemberName);
		}

		private static MetadataClassMember GetMemberType(MetadataClass target, string memberName)
		{
			// A dotted name such as "Address.City" counts as Association without checking the
			// target class.
			if (memberName.IndexOf('.') >= 0)
				return MetadataClassMember.Association;
			MetadataProperty property = target.Properties.Find(memberName);
			if (property != null)
				return property.IsLink ? MetadataClassMember.Association : MetadataClassMember.None;
			// An empty name or an existing view name means ObjectView; any other unknown name is
			// taken as a child reference.
			return memberName == "" || target.ObjectViews.Find(memberName) != null ? MetadataClassMember.ObjectView : MetadataClassMember.ChildRef;
		}

		public string Name { get; }
		public XmlNode SourceNode { get; }
		/// <summary>MetadataAssociation или MetadataChildRef, через которые получается значение.</summary>
		public object SourceMember { get; }
		public string RefMemberName { get; }
		public MetadataClassMember RefMemberType { get; }
	}
}
