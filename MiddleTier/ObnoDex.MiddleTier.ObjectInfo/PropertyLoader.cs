/*
 * Defines how one requested property value of a data object is written into its XML element. A
 * source loader copies a class property's string value, while a virtual loader follows a link or
 * aggregation to related objects and writes a value taken from them. The loader's Name is also the
 * element name ObjectInfoHandler creates for it.
 */
using System.Xml;

using Sydaza.Utils;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    abstract class PropertyLoader
    {
        public readonly string Name;
        public abstract void LoadValueToElement( Sydaza.ObnoDex.Runtime.DataObject sourceObject, XmlElement propertyElement );
        public PropertyLoader( string name )
        {
            this.Name = name;
        }
    }

    class SourcePropertyLoader : PropertyLoader
    {
        public readonly MetadataProperty Property;
        public SourcePropertyLoader( string name, MetadataProperty property ) : base( name )
        {
			this.Property = property;
        }

		public override void LoadValueToElement( Sydaza.ObnoDex.Runtime.DataObject sourceObject, XmlElement propertyElement )
		{
			propertyElement.InnerText = MethodHandler.GetPropertyXStrValue( sourceObject, this.Property );
		}
	}

    class VirtualPropertyLoader : PropertyLoader
    {
        public readonly MetadataAssociation Association;
        public readonly MetadataChildRef ChildRef;
        public readonly string RefPropertyName;
		public readonly string RefViewName;

		/// <summary>
		/// Requires a name, then either an association attribute naming a link property or, when
		/// that is absent or empty, a required aggregation attribute naming a child reference, so
		/// exactly one of Association and ChildRef is set; ref-property and ref-view are optional.
		/// </summary>
		public VirtualPropertyLoader( MetadataClass sourceClass, XmlElement sourceElement ) : base( MethodHandler.NeedAttribute( sourceElement, "name" ) )
		{
			string associationName = XmlUtils.GetAttr( sourceElement, "association", null );
            if( !string.IsNullOrEmpty( associationName ) )
            {
                MetadataProperty property = sourceClass.Properties.Need( associationName );
                if( !property.IsLink )
                {
                    throw new ObnoDexException( string.Format(
                        "Ошибка определения виртуального свойства: свойство \"{0}\", заданное атрибутом \"association\" не является ассоциацией.", associationName ) );
                }
                this.Association = property.Association;
            }
            else
            {
                this.ChildRef = sourceClass.Childs.Need( XmlUtils.NeedAttr( sourceElement, "aggregation" ) );
            }
			this.RefPropertyName = XmlUtils.GetAttr( sourceElement, "ref-property", null );
			this.RefViewName = XmlUtils.GetAttr( sourceElement, "ref-view", null );
        }

		/// <summary>
		/// An unassigned target yields the {{null}} marker. Without ref-property the target's view
		/// named by ref-view is used; otherwise the named property's string value is returned.
		/// </summary>
		string GetTargetValue( DataObject targetObject )
		{
			if( !DataObject.Assigned( targetObject ) )
            {
                return "{{null}}";
            }
			if( string.IsNullOrEmpty( RefPropertyName ) )
            {
				return targetObject.GetView( this.RefViewName );
			}
			MetadataProperty property = targetObject.Class.Properties.Need( this.RefPropertyName );
			return MethodHandler.GetPropertyXStrValue( targetObject, property );
		}

		public override void LoadValueToElement( Sydaza.ObnoDex.Runtime.DataObject sourceObject, XmlElement propertyElement )
		{
			// A link writes one value as the element's text; an aggregation writes one value child
			// element per child object, and none when there are no children.
			if( this.Association != null )
			{
                propertyElement.InnerText = GetTargetValue( sourceObject.GetLink( this.Association.Property.Name ) );
			}
			else
			{
				 foreach( DataObject targetObject in sourceObject.GetChilds( this.ChildRef ) )
				 {
                     MethodHandler.AppendElement( propertyElement, "value", GetTargetValue( targetObject ) );
				 }
			}
		}
    }
}
