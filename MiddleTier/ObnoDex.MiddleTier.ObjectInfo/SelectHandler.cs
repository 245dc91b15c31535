/*
 * Answers a select request for one metadata class. It builds a query condition from the request
 * text, rewrites virtual-property aliases in it into dotted member paths and appends an ORDER BY.
 * It then runs the query on the session and writes the paged objects through the ObjectInfoHandler
 * helpers. Aliases come from request virtual-property elements that name a ref-property, and from
 * the requested view's metadata virtual properties whose RefMemberType is None. On a name clash
 * the view's entry, registered later, wins.
 */
using System.Collections.Generic;
using System;
using System.Text;

using Sydaza.Utils;
using Sydaza.ObnoDex.Runtime;
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    [ComVisible(false)]
    class SelectHandler : ObjectInfoHandler
    {
        public override void HandleRequest()
        {
            MetadataClass cls = NeedMetadataClass( NeedRequestAttribute( "class" ) );
            string viewName = GetRequestAttribute( "view", "default" );
            VirtualPropertyLoader[] virtualPropertyLoaders = GetRequestVirtualProperties( cls );
            PropertyLoader[] propertyLoaders = GetRequestProperties( cls, virtualPropertyLoaders );

            // start is 1-based in the request and is clamped to a zero-based value of 0 or more:
            // 1, 0 and -5 all become 0, while 3 becomes 2.
            int start = Math.Max( Int32.Parse( GetRequestAttribute( "start", "1" ) ) - 1, 0 );
            int count = Int32.Parse( GetRequestAttribute( "count", "-1" ) );
            string condition = GetOwnText( Request );

            // Without an order-by attribute, the class's own OrderBy is used.
            string orderBy = GetRequestAttribute( "order-by", null );
            if( string.IsNullOrEmpty( orderBy ) )
            {
                orderBy = cls.OrderBy;
            }
            orderBy = RemovePropertySuffix( orderBy );
            Dictionary<string, string> compoundIdentifiers = new Dictionary<string, string>();
            foreach( var virtualPropertyLoader in virtualPropertyLoaders )
            {
                if( !string.IsNullOrEmpty( virtualPropertyLoader.RefPropertyName ) )
                {
                    RegisterCompoundIdentifier( compoundIdentifiers, virtualPropertyLoader.Name, virtualPropertyLoader.ChildRef, virtualPropertyLoader.Association, virtualPropertyLoader.RefPropertyName );
                }
            }
            var requestedObjectView = cls.ObjectViews.Find( viewName );
            if( requestedObjectView != null && requestedObjectView.VirtualProperties.Count > 0 )
            {
                foreach( MetadataVirtualProperty virtualProperty in requestedObjectView.VirtualProperties )
                {
                    if( virtualProperty.RefMemberType == MetadataClassMember.None )
                    {
                        RegisterCompoundIdentifier( compoundIdentifiers, virtualProperty.Name, virtualProperty.SourceMember as MetadataChildRef, virtualProperty.SourceMember as MetadataAssociation, virtualProperty.RefMemberName );
                    }
                }
            }
            if( compoundIdentifiers.Count > 0 )
            {
                condition = ReplaceAliasesOnCompaundIdentifiers( condition, compoundIdentifiers );
            }

            if( !string.IsNullOrEmpty( orderBy ) )
            {
                // An ORDER BY needs a condition before it, so an empty or blank condition is
                // replaced by one matching every object with an id: ordering by Name gives "not id
                // is null ORDER BY Name".
                if( string.IsNullOrEmpty( condition ) || string.IsNullOrEmpty( condition.Trim() ) )
                {
                    condition = "not id is null";
                }
                condition = condition + " ORDER BY " + orderBy;
            }

            // Request param elements supply the query's parameter values.
            DataObjectList foundObjects = this.Session[ cls ].Query( "", condition, this.GetRequestParameters() );
            this.AppendResultObjects( foundObjects, viewName, propertyLoaders, start, count );
            // Must follow AppendResultObjects, because it rewrites the object elements just
            // appended.
            this.ReplaceDeniedViewTexts( cls.Name, viewName );
        }

        /// <summary>
        /// Maps the alias plus the suffix Property to a dotted path: an association gives its link
        /// property name, and a child reference gives the child class's IdentName, each followed by
        /// the ref property. For example, alias Owner on link property OwnerLink with ref-property
        /// Name maps OwnerProperty to OwnerLink.Name. The association wins when both are set, and
        /// nothing is registered when neither is.
        /// </summary>
        private static void RegisterCompoundIdentifier( IDictionary<string, string> compoundIdentifiers, string alias, MetadataChildRef childRef, MetadataAssociation association, string refPropertyName)
        {
            if( association != null )
            {
                compoundIdentifiers[ alias + "Property" ] = (association.Property.Name + "." + refPropertyName);
            }
            else if( childRef != null )
            {
                compoundIdentifiers[ alias + "Property" ] = ( childRef.ChildClass.IdentName + "." + refPropertyName );
            }
        }


        /// <summary>
        /// Copies the condition, replacing each name found by StrUtils.FindNameInSQL that exactly
        /// matches a key, with case counting; other names and all text between names are copied
        /// unchanged. With OwnerProperty mapped to OwnerLink.Name, "OwnerProperty = 'x'" becomes
        /// "OwnerLink.Name = 'x'". A condition with no names is returned as it is.
        /// </summary>
        private static string ReplaceAliasesOnCompaundIdentifiers( string condition, Dictionary<string, string> identifiers )
        {
            int searchStart = 0;
            int nameStart = 0;
            int nameEnd = 0;
            if( !StrUtils.FindNameInSQL( condition, searchStart, ref nameStart, ref nameEnd ) )
            {
                return condition;
            }
            StringBuilder queryWithoutAliases = new StringBuilder();
            do
            {
                if( nameStart > searchStart ) // в результат захватывается текст между концом предыдущего совпадения и началом текущего,
                {                 // т.к. текст совпадения, если это не псевдоним, тоже добавляется
                    queryWithoutAliases.Append( condition, searchStart, nameStart - searchStart );
                }
                string name = condition.Substring( nameStart, nameEnd - nameStart );
                string replacedName;
                if( identifiers.TryGetValue( name, out replacedName ) )
                {
                    queryWithoutAliases.Append( replacedName );
                }
                else
                {
                    queryWithoutAliases.Append( name );
                }
                searchStart = nameEnd; // parse обязательно сдвинет позицию начала поиска к концу нахождения
            }
            while( StrUtils.FindNameInSQL( condition, searchStart, ref nameStart, ref nameEnd ) );

            // Text after the last name, if any, is appended as it is.
            if( searchStart < condition.Length )
            {
                queryWithoutAliases.Append( condition, searchStart, condition.Length - searchStart );
            }
            return queryWithoutAliases.ToString();
        }

    }
}
