/*
 * Produces a human-readable description of one stored object. It fetches the object's data by
 * dispatching a nested get request, then rebuilds it under the response as object elements
 * carrying class and property captions with display-formatted values, recursing into aggregated
 * child objects. CreateReadableObjectData walks the class metadata rather than the data. It calls
 * GetValueFromDataNode for each property value and IsCurrentAggregation to skip the property
 * pointing back to the enclosing object. When a template attribute names an existing file under
 * the application root folder, the finished response document is run through it as XSLT, and the
 * text result replaces the response output.
 */
using System.Xml;
using System.Text;
using System.IO;
using System.Xml.Xsl;

using Sydaza.Utils;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    [ ComVisible( false ) ]
    class GetReadableObjectDataHandler : ObjectInfoHandler
    {
        public override void HandleRequest()
        {
            // Both class and id are required; the template path is optional.
            MetadataClass cls = NeedMetadataClass( NeedRequestAttribute( "class" ) );
            DataId id = new DataId( NeedRequestAttribute( "id" ) );
            string templateFileFullName = GetRequestAttribute( "template", null );

            XmlDocument objectDataDoc = GetObjectDataDocument( cls, id );
            CreateReadableObjectData( objectDataDoc.DocumentElement, cls, this.Response );

            if( !string.IsNullOrEmpty( templateFileFullName ) )
            {
                // The trailing separator keeps a sibling folder whose name merely starts with the
                // root's name, such as root2 next to root, from passing the prefix check.
                string templateFolder = Path.GetFullPath( this.Session.Application.Settings.RootFolder ) + Path.DirectorySeparatorChar;
                // A template outside the root folder, or one missing on disk, is ignored without
                // error, leaving the XML response as it is.
                if( Path.GetFullPath( templateFileFullName ).StartsWith( templateFolder, System.StringComparison.Ordinal ) && File.Exists( templateFileFullName ) )
                {
                    XmlDocument tempDoc = new XmlDocument();
                    // With no resolver, external references such as a DTD are not fetched while
                    // the template loads.
                    tempDoc.XmlResolver = null;
                    tempDoc.Load( templateFileFullName );
                    // Reloading the text with the older WD-xsl namespace swapped for the XSLT 1.0
                    // namespace lets templates written against the old namespace be compiled by
                    // XslCompiledTransform.
                    tempDoc.LoadXml( tempDoc.OuterXml.Replace( "http://www.w3.org/TR/WD-xsl", "http://www.w3.org/1999/XSL/Transform" ) );
                    XslCompiledTransform xslt = new XslCompiledTransform();
                    xslt.Load( tempDoc );
                    StringBuilder outputBuilder = new StringBuilder();
                    using( XmlWriter wr = XmlWriter.Create( outputBuilder ) )
                    {
                        // The transform runs over the whole document owning the response, not just
                        // the response element.
                        xslt.Transform( this.Response.OwnerDocument, wr );
                    }
                    SetResponseOutput( outputBuilder.ToString() );
                }
            }
        }

        /// <summary>
        /// objectElement is a data object element from the get result, while
        /// parentReadableAggregationElement is where the readable object element is appended: the
        /// response at the top level, and an aggregation element on recursion.
        /// </summary>
        private void CreateReadableObjectData( XmlElement objectElement, MetadataClass cls, XmlElement parentReadableAggregationElement )
        {
            XmlElement objectNode = AppendElement( parentReadableAggregationElement, "object", null );
            AppendElement( objectNode, "name", cls.Name );
            AppendElement( objectNode, "caption", cls.Caption );
            foreach( MetadataProperty property in cls.Properties )
            {
                // Id and selector properties are left out of the readable output.
                if( property.IsId || property.IsSelector )
                {
                    continue;
                }
                // Skips the aggregation property that refers back to the parent object's class, so
                // a child does not repeat a link to its own parent.
                if( this.IsCurrentAggregation( property, parentReadableAggregationElement ) )
                {
                    continue;
                }
                XmlElement propertyNode = AppendElement( objectNode, "property", null );
                AppendElement( propertyNode, "name", property.Name );
                AppendElement( propertyNode, "caption", property.Caption );
                AppendElement( propertyNode, "value", GetValueFromDataNode( objectElement, property ) );
            }

            foreach( MetadataChildRef child in cls.Childs )
            {
                // An aggregation element is written for each child reference, even when no
                // matching child data exists.
                XmlElement aggregationNode = AppendElement( objectNode, "aggregation", null );

                // Picks data objects under aggregation elements whose ref-class attribute, and
                // whose own class attribute, both equal the child class name.
                XmlNodeList aggregationChilds = objectElement.SelectNodes(
                    string.Format( "aggregation/object[../@ref-class='{0}' and @class='{0}']", child.ChildClass.Name ) );
                foreach( XmlElement aggregationChild in aggregationChilds )
                {
                    CreateReadableObjectData( aggregationChild, child.ChildClass, aggregationNode );
                }
            }

        }

        private static string GetValueFromDataNode( XmlElement objectDataElement, MetadataProperty property )
        {
            // Property values are looked up as child elements named after the property; a missing
            // element or the {{null}} marker yields null.
            XmlElement propertyValueElement = (XmlElement)objectDataElement.SelectSingleNode( property.Name );
            if( propertyValueElement == null )
            {
                return null;
            }
            string propertyValue = XmlUtils.GetOwnText( propertyValueElement );
            if( propertyValue == "{{null}}" )
            {
                return null;
            }
            if( property.DataType == DataType.Boolean )
            {
                // Booleans are shown as the Russian words for yes and no, and unparseable text
                // counts as false.
                return XStrUtils.ToBool( propertyValue, false ) ? "Да" : "Нет";
            }
            if( ( property.DataType & DataType.TypeMask ) == DataType.DateTime )
            {
                // Masking with TypeMask matches every DateTime variant; unparseable text shows as
                // DateTime.MinValue, formatted with the current culture.
                return XStrUtils.ToDateTime( propertyValue, System.DateTime.MinValue ).ToString();
            }
            if( property.LookupValues.Count > 0 )
            {
                MetadataLookupValue lookupValue = property.LookupValues.Find( propertyValue );
                return lookupValue != null ? lookupValue.Caption : propertyValue;
            }
            if( property.IsLink )
            {
                string condition = null;
                // Only a link with several possible target classes gets a prefix: the selector
                // property's value picks the target reference, and that class's caption plus a
                // space goes before the value.
                if( property.Association.Refs.Count > 1 ) // с условием по селектору необходимо только в случае варианта ссылок
                {
                    XmlElement selectorValueElement = (XmlElement)objectDataElement.SelectSingleNode( property.Association.Selector.Name );
                    if( selectorValueElement != null )
                    {
                        MetadataAssociationRef selectedRef = property.Association.Refs.FindBySelectorValue( XmlUtils.GetOwnText( selectorValueElement ) );
                        if( selectedRef != null )
                        {
                            condition = selectedRef.RefClass.Caption + " "; // разделение условия и результата
                        }
                    }
                }
                // When the data carries an object-view element, its text replaces the raw linked
                // value.
                XmlElement objViewElement = (XmlElement)propertyValueElement.SelectSingleNode( "object-view" );
                if( objViewElement != null )
                {
                    propertyValue = XmlUtils.GetOwnText( objViewElement );
                }
                // When condition stays null, string concatenation treats it as empty and only the
                // value is returned.
                return condition + propertyValue;
            }
            else
            {
                return propertyValue;
            }
        }

        private bool IsCurrentAggregation( MetadataProperty property, XmlElement parentAggregationDataElement )
        {
            if( !property.IsAggregation )
            {
                return false;
            }
            // Looks up the name element next to the aggregation element, which
            // CreateReadableObjectData filled with the parent object's class name; when none is
            // found the result is false.
            XmlElement referredClassNameElement = (XmlElement)parentAggregationDataElement.SelectSingleNode( "../name" );
            if( referredClassNameElement == null )
            {
                return false;
            }
            MetadataClass referredClass = this.NeedMetadataClass( XmlUtils.GetOwnText( referredClassNameElement ) );
            // True only when the aggregation property's association references that parent class.
            return property.Association.Refs.Find( referredClass ) != null;
        }

        private XmlDocument GetObjectDataDocument( MetadataClass cls, DataId id )
        {
            XmlDocument response = new XmlDocument();
            XmlDocument doc = new XmlDocument();
            // The nested get request names the same class and id and is dispatched through the
            // object data handlers for the current application and user; the returned XML text is
            // parsed into a fresh document.
            doc.LoadXml( string.Format( "<get class=\"{0}\" id=\"{1}\"/>", cls.Name, id ) );
            response.LoadXml( RequestDispatcher.HandleRequest( this.Session.Application.Id, DispatchContext.ApplicationUrl, this.Session.UserAccount, null, doc, RequestDispatcher.ObjectDataHandlers ));
            return response;
        }

    }
}
