/*
 * Base for object-info request handlers: it turns request XML into query parameters and property
 * loaders, and writes found objects into the response with paging, attachment lists and permission
 * masking. SelectHandler calls GetRequestVirtualProperties first and passes the result to
 * GetRequestProperties. It then runs its query with GetRequestParameters, calls
 * AppendResultObjects, and finally calls ReplaceDeniedViewTexts, which rewrites the object
 * elements AppendResultObjects produced. AdjustCount keeps the paging window inside the found
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Sydaza.Utils;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    [ ComVisible( false ) ]
    abstract class ObjectInfoHandler : MethodHandler
    {
        /// <summary>
        /// Converts each param element, in document order, into a value typed by its type attribute
        /// (default string); the result is an empty array, not null, when there are no param
        /// elements.
        /// </summary>
        protected object[] GetRequestParameters()
        {
            List<object> parameters = new List<object>();
            XmlNodeList paramNodes = this.Request.SelectNodes( "param" );
            for( int i = 0; i < paramNodes.Count; i++ )
            {
                XmlElement paramNode = (XmlElement)paramNodes[ i ];
                DataType typeCode = InDbUtils.ObnoDexDataTypeToDataType( GetAttribute( paramNode, "type", "string" ) );
                object value;
                string strValue = GetOwnText( paramNode );
                // Missing text or the {{null}} marker becomes DBNull, so the query receives a
                // database null.
                if( strValue == null || strValue == "{{null}}" )
                {
                    value = System.DBNull.Value;
                }
                else
                {
                    value = XStrUtils.ToObject( strValue, InDbUtils.DataTypeToTypeCode( typeCode ) );
                }
                parameters.Add( value );
            }
            return parameters.ToArray();
        }

        protected VirtualPropertyLoader[] GetRequestVirtualProperties( MetadataClass cls )
        {
            XmlNodeList propertyNodes = this.Request.SelectNodes( "virtual-property" );
            // Creates one loader per virtual-property element, in document order; each loader's
            // constructor reads its own element.
            VirtualPropertyLoader[] virtualProperties = new VirtualPropertyLoader[ propertyNodes.Count ];
            for( int i = 0; i < propertyNodes.Count; i++ )
            {
                virtualProperties[ i ] = new VirtualPropertyLoader( cls, (XmlElement)propertyNodes[ i ] );
            }
            return virtualProperties;
        }

        /// <summary>
        /// Names match without regard to case and the first match wins, so an earlier duplicate
        /// name shadows later ones.
        /// </summary>
        static VirtualPropertyLoader FindVirtualProperty( VirtualPropertyLoader[] virtualProperties, string name )
        {
            foreach( VirtualPropertyLoader virtualProperty in virtualProperties )
            {
                if( String.Equals( virtualProperty.Name, name, System.StringComparison.InvariantCultureIgnoreCase ) )
                {
                    return virtualProperty;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds loaders in the order given by the comma-separated properties attribute. Names are
        /// trimmed, and empty entries, such as those from "a,,b" or from a missing attribute, are
        /// skipped. A repeated name yields a repeated loader.
        /// </summary>
        protected PropertyLoader[] GetRequestProperties(
			MetadataClass cls, VirtualPropertyLoader[] virtualProperties )
        {
            List<PropertyLoader> loaders = new List<PropertyLoader>();

			string[] propertyNames = GetRequestAttribute( "properties", string.Empty ).Split( ',' );
            foreach( string rawPropertyName in propertyNames )
            {
				string propertyName = rawPropertyName.Trim();
                if( string.IsNullOrEmpty( propertyName ) )
                {
                    continue;
                }
                // A virtual property takes precedence over a class property of the same name; any
                // other name is resolved through cls.Properties.Need.
                VirtualPropertyLoader virtualProperty = FindVirtualProperty( virtualProperties, propertyName );
                if( virtualProperty != null )
                {
                    loaders.Add( virtualProperty );
                }
                else
                {
                    loaders.Add( new SourcePropertyLoader( propertyName, cls.Properties.Need( propertyName ) ) );
                }
            }
            return loaders.ToArray();
        }

        /// <summary>
        /// Returns how many objects to emit from a zero-based start. With totalCount 10: start 10
        /// gives 0; start 8 gives 2 with either count 5 or count -1; start 2 with count 3 gives 3.
        /// </summary>
        protected static int AdjustCount( int start, int count, int totalCount )
        {
            if( start >= totalCount )
            {
                return 0;
            }
            else if( count == -1 || ( start + count ) > totalCount )
            {
                return totalCount - start;
            }
            else
            {
                return count;
            }
        }

        protected void AppendResultObjects( DataObjectList foundObjects, string requestViewName, PropertyLoader[] propertyLoaders, int start, int count )
        {
            // A missing include-attachment-list attribute means no attachments are listed.
            bool includeAttachmentList = GetBoolAttribute( this.Request, "include-attachment-list" ) ?? false;

            // total-count reports the full number of found objects, not the size of the returned
            // window.
            Response.SetAttribute( "total-count", foundObjects.Count.ToString( ) );
            int portion = AdjustCount( start, count, foundObjects.Count );
            for( int i = start; i < start + portion; i++ )
            {
                DataObject foundObject;
                try
                {
                    // An indexing failure is rethrown with the loop index and paging values in the
                    // message for diagnosis.
                    foundObject = foundObjects[ i ];
                }
                catch( System.Exception )
                {
                    throw new System.Exception( string.Format( "Индекс выходит за пределы. i={0}, start={1}, count={2}, found={3}, portion={4}", i, start, count, foundObjects.Count, portion ) );
                }
                AppendResultObject( foundObject, requestViewName, propertyLoaders, includeAttachmentList );
            }
        }

        private void AppendResultObject( DataObject obj, string requestViewName, PropertyLoader[] propertyLoaders, bool includeAttachmentList )
        {
            // The literal view name {{null}} suppresses view text, leaving the object element
            // without own text.
            string viewText = requestViewName != "{{null}}" ? obj.GetView( requestViewName ) : null;
            XmlElement elem = AppendElement( this.Response, "object", viewText );
            elem.SetAttribute( "id", obj.Id.ToString( ) );
            if( propertyLoaders != null )
            {
                for( int i = 0; i < propertyLoaders.Length; i++ )
                {
                    PropertyLoader loader = propertyLoaders[ i ];
                    // Each loader gets its own child element named after the loader, in loader
                    // order.
                    loader.LoadValueToElement( obj, AppendElement( elem, loader.Name, null ) );
                }
            }
            // Attachments are listed only when the request asks for them and both the class get
            // and attachment list operations are allowed.
            if( includeAttachmentList && IsAttachmentListEnabled( obj.Class.Name ) )
            {
                XmlElement attachmentListElem = XmlUtils.AppendElement( elem, "attachment-list" );
                foreach( FileAttachment attachment in obj.Attachments )
                {
                    attachment.SaveToXml( XmlUtils.AppendElement( attachmentListElem, "attachment" ) );
                }
            }
        }

        private bool IsObjectViewEnabled( string classPath, string viewName )
        {
            return ClassOperationEnabled( classPath, ClassOperation.Get ) &&
                ObjectViewOperationEnabled( classPath, viewName, ObjectViewOperation.Get );
        }

        private bool IsAttachmentListEnabled( string classPath )
        {
            return ClassOperationEnabled( classPath, ClassOperation.Get ) &&
                AttachmentOperationEnabled( classPath, AttachmentOperation.List );
        }

        /// <summary>
        /// If the class get and view get operations are both allowed, nothing changes. Otherwise
        /// every object element's own text becomes a Russian message saying the user has no rights
        /// to view the information. If class get itself is denied, every child element's text is
        /// overwritten too, replacing property values and attachment lists alike.
        /// </summary>
        public void ReplaceDeniedViewTexts( string classPath, string viewName )
        {
            if( this.IsObjectViewEnabled( classPath, viewName ) )
            {
                return;
            }
            bool classDenied = !ClassOperationEnabled( classPath, ClassOperation.Get );
            foreach( XmlElement elem in this.Response.SelectNodes( "object" ) )
            {
                ReplaceOwnText( elem, "У Вас нет прав на просмотр данной информации." );
                if( classDenied )
                {
                    foreach( XmlElement propertyElem in elem.SelectNodes( "*" ) )
                    {
                        propertyElem.InnerText = "У Вас нет прав на просмотр данной информации.";
                    }
                }
            }
        }
    }
}
