/*
 * Serves as the base for XML request handlers. Init binds a dispatch context and data session and
 * exposes their request and response document elements, which a subclass's HandleRequest then
 * reads and writes through the attribute, child and append helpers. Text written through
 * SetInnerText, ReplaceOwnText and AppendElement first loses control characters below 0x20 other
 * than CR, LF and tab. Access checks build XPath queries for "deny" rules over the metadata of
 * each class along a dotted class path. A rule denies when its "for" pattern matches the current
 * user's context element, or its "for-not" pattern does not. Init must run before any member that
 * touches Request, Response, Session or DispatchContext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sydaza.ObnoDex.Runtime;
using Sydaza.InDbs;
using Sydaza.Utils;
using System.Xml;

namespace ObnoDex.MiddleTier
{
    public abstract class MethodHandler
    {
        /// <summary>
        /// Holds the current user's context element, resolved once per handler instance by
        /// ContextElement; it stays null until that property is first read successfully.
        /// </summary>
        private XmlElement FContextElement;

        internal DispatchContext DispatchContext { get; private set; }
        internal DataSession Session { get; private set; }
        protected XmlElement Request { get; private set; }
        protected XmlElement Response { get; private set; }
        protected string ClientIpAddress { get; private set; }

        protected MethodHandler()
        {
            this.ClientIpAddress = string.Empty;
        }

        /// <summary>
        /// Is the only place the private setters are assigned. Request and Response are the root
        /// elements of the dispatch context's documents, so nodes built by CreateResponseElement
        /// and CreateResponseText belong to the response document and can be appended under
        /// Response.
        /// </summary>
        internal void Init(DispatchContext dispatchContext, DataSession session)
        {
            this.DispatchContext = dispatchContext;
            this.Session = session;
            this.Request = dispatchContext.Request.DocumentElement;
            this.Response = dispatchContext.Response.DocumentElement;
            this.ClientIpAddress = dispatchContext.UserIpAddress;
        }

        public abstract void HandleRequest();

        protected void SetResponseOutput(string text)
        {
            DispatchContext.SetResponseOutput(text);
        }

        /// <summary>
        /// HasAttribute separates a missing attribute from an empty one, so an attribute present
        /// with an empty value returns "" instead of throwing.
        /// </summary>
        protected string NeedRequestAttribute(string name)
        {
            if (!Request.HasAttribute(name))
            {
                throw new ObnoDexException(string.Format("Запрос не содержит обязательный атрибут \"{0}\".", name));
            }
            return Request.GetAttribute(name);
        }

        /// <summary>
        /// The default is returned only when the attribute is absent; an attribute present but
        /// empty yields "".
        /// </summary>
        public static string GetAttribute(XmlElement element, string name, string defaultValue)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
        }

        public static string NeedAttribute(XmlElement element, string name)
        {
            if (!element.HasAttribute(name))
            {
                throw new ObnoDexException(string.Format("Элемент \"{0}\" не содержит обязательный атрибут \"{1}\".", element.Name, name));
            }
            return element.GetAttribute(name);
        }

        /// <summary>
        /// The name is evaluated as an XPath expression relative to the parent, so paths and
        /// predicates also work. A match that is not an element makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static XmlElement NeedChildElement(XmlElement parentElement, string childElementName)
        {
            XmlElement element = (XmlElement)parentElement.SelectSingleNode(childElementName);
            if (element != null)
                return element;
            throw new ObnoDexException("Отсутствует обязательный вложенный элемент \"" + childElementName + "\".");
        }

        public static string NeedChildText(XmlElement parentElement, string childElementName)
        {
            return GetOwnText(NeedChildElement(parentElement, childElementName));
        }

        /// <summary>
        /// Joins only the direct text, CDATA and whitespace children, in document order. Text
        /// inside nested elements is skipped, so &lt;a&gt;x&lt;b&gt;y&lt;/b&gt;z&lt;/a&gt; gives
        /// "xz".
        /// </summary>
        public static string GetOwnText(XmlElement element)
        {
            StringBuilder text = new StringBuilder();
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.CDATA || node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Whitespace)
                {
                    text.Append(node.InnerText);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Удаляет управляющие символы, которые не могут быть загружены в стандартный XML-загрузчик браузера на стороне клиента.
        /// </summary>
        /// <param name="source">Исходная строка</param>
        /// <returns></returns>
        private static string RemoveCharsWhichCanNotBeLoadedOnClientSideDueToErrorInMsXml2(string source)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(source))
                return source;

            StringBuilder result = null;
            // Перебираем символы строки
            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                // Если это управляющий символ (с кодами c 0 по 31),
                // то не включаем его прямо в новую строку,
                // а только если это не какие нибудь непечатные символы вроде #13 или #10
                bool isNotGoodChar = ch < (char)0x20 && 
                    ch != '\r' && ch != '\n' && ch != '\t';
                // Once the builder exists, rejected characters are dropped simply by not being
                // appended.
                if (isNotGoodChar)
                {
                    // Создаем новую строку для результата
                    if (result == null)
                        result = new StringBuilder(source, 0, i, source.Length);
                }
                else if (result != null)
                    result.Append(ch);
            }

            return result == null ? source : result.ToString();
        }

        /// <summary>
        /// Assigning InnerText replaces every existing child of the node with a single text node
        /// holding the filtered text.
        /// </summary>
        private static void SetInnerText(XmlNode element, string text)
        {
            element.InnerText = RemoveCharsWhichCanNotBeLoadedOnClientSideDueToErrorInMsXml2(text);
        }

        /// <summary>
        /// Replaces only the element's direct text, CDATA and whitespace children. Child elements
        /// stay in place, and the new text node is appended after them at the end. Null or empty
        /// text just removes the old text.
        /// </summary>
        public static void ReplaceOwnText(XmlElement element, string text)
        {
            List<XmlNode> nodes = new List<XmlNode>();
            // The nodes are collected first and removed afterwards because removing children while
            // enumerating ChildNodes would disturb the enumeration.
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.CDATA || node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Whitespace)
                {
                    nodes.Add(node);
                }
            }
            foreach (XmlNode node in nodes)
            {
                element.RemoveChild(node);
            }
            if (!string.IsNullOrEmpty(text))
            {
                text = RemoveCharsWhichCanNotBeLoadedOnClientSideDueToErrorInMsXml2(text);
                element.AppendChild(element.OwnerDocument.CreateTextNode(text));
            }
        }

        /// <summary>
        /// Appends the new element before setting its text. Null or empty text leaves an empty
        /// element, such as &lt;name/&gt;.
        /// </summary>
        public static XmlElement AppendElement(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(element);
            if (!string.IsNullOrEmpty(text))
            {
                SetInnerText(element, text);
            }
            return element;
        }

        /// <summary>
        /// Deep-copies attributes and CDATA, text and element children into dstElement's document,
        /// recursing into elements. Other node types, such as comments, whitespace and processing
        /// instructions, are not copied. Attributes with the same name on the destination are
        /// overwritten, and copied children go after any existing ones.
        /// </summary>
        protected static void CloneChildNodes(XmlElement srcElement, XmlElement dstElement)
        {
            XmlDocument ownerDocument = dstElement.OwnerDocument;
            for (int i = 0; i < srcElement.Attributes.Count; i++)
            {
                XmlAttribute attr = srcElement.Attributes[i];
                dstElement.SetAttribute(attr.Name, attr.Value);
            }
            for (int i = 0; i < srcElement.ChildNodes.Count; i++)
            {
                XmlNode child = srcElement.ChildNodes[i];
                switch (child.NodeType)
                {
                    case XmlNodeType.CDATA:
                        XmlCDataSection cdataSection = (XmlCDataSection)child;
                        dstElement.AppendChild(ownerDocument.CreateCDataSection(cdataSection.Data));
                        break;
                    case XmlNodeType.Text:
                        XmlText text = (XmlText)child;
                        dstElement.AppendChild(ownerDocument.CreateTextNode(text.Data));
                        break;
                    case XmlNodeType.Element:
                        XmlElement innerSrcElement = (XmlElement)child;
                        XmlElement innerDstElement = ownerDocument.CreateElement(innerSrcElement.Name);
                        dstElement.AppendChild(innerDstElement);
                        CloneChildNodes(innerSrcElement, innerDstElement);
                        break;
                }
            }
        }

        protected string GetRequestAttribute(string name, string defaultValue)
        {
            return MethodHandler.GetAttribute(this.Request, name, defaultValue);
        }

        protected XmlText CreateResponseText(string text)
        {
            return this.Response.OwnerDocument.CreateTextNode(text);
        }

        protected XmlElement CreateResponseElement(string name)
        {
            return Response.OwnerDocument.CreateElement(name);
        }

        protected MetadataClass NeedMetadataClass(string name)
        {
            return Session.Application.Metadata.Classes.Need(name);
        }

        /// <summary>
        /// Throws instead of returning null, so callers such as ContextElement can dereference the
        /// result directly.
        /// </summary>
        internal ApplicationUser CurrentUser
        {
            get
            {
                if (this.Session.CurrentUser == null)
                {
                    throw new ObnoDexException("Невозможно определить пользователя, от имени которого обрабатывается запрос.");
                }
                return Session.CurrentUser;
            }
        }

        /// <summary>
        /// Resolved lazily and cached. A failure throws and caches nothing, so every later read
        /// retries and throws again. The two messages distinguish a user with no context name from
        /// a name that has no matching context element in the settings.
        /// </summary>
        protected XmlElement ContextElement
        {
            get
            {
                if (FContextElement == null)
                {
                    if (string.IsNullOrEmpty(CurrentUser.ContextName))
                    {
                        throw new ObnoDexException(string.Format(
                            "Невозможно определить рабочее место, к которому относится пользователь \"{0}\".\r\nУ элемента метаданных \"user\" не задан атрибут \"context\".",
                            CurrentUser.Account
                        ));
                    }
                    FContextElement = FindContextElement(CurrentUser.ContextName);
                    if (FContextElement == null)
                    {
                        throw new ObnoDexException(string.Format(
                            "Невозможно определить рабочее место, к которому относится пользователь \"{0}\".\r\nМетаданные не содержат элемент \"context\" с названием \"{1}\".",
                            CurrentUser.Account, CurrentUser.ContextName
                        ));
                    }
                }
                return FContextElement;
            }
        }

        /// <summary>
        /// Searches only the direct "context" children of the application settings node for a name
        /// attribute equal to contextName. It returns null for an empty name or no match, and
        /// unlike ContextElement it caches nothing.
        /// </summary>
        protected XmlElement FindContextElement(string contextName)
        {
            if (string.IsNullOrEmpty(contextName))
                return null;
            return (XmlElement)Session.Application.Settings.SourceNode.SelectSingleNode("context[@name=" + XPathLiteral(contextName) + "]");
        }

        /// <summary>
        /// XPath 1.0 literals have no escape syntax, so the quote character not found in the value
        /// is used. When both kinds occur, the value is split at single quotes inside concat: it's
        /// "x" becomes concat('it',"'",'s "x"'). Null is treated as ''.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            value = value ?? string.Empty;
            if (value.IndexOf('\'') < 0)
                return "'" + value + "'";
            if (value.IndexOf('"') < 0)
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// The pattern is an XPath expression evaluated relative to the current user's context
        /// element. It throws through ContextElement when that element cannot be resolved.
        /// </summary>
        internal bool ContextContains(string pattern)
        {
            return ContextElement.SelectSingleNode(pattern) != null;
        }

        /// <summary>
        /// Looks up the named context without caching and returns false, rather than throwing, when
        /// it does not exist.
        /// </summary>
        internal bool ContextContains(string contextName, string pattern)
        {
            var contextElement = FindContextElement(contextName);
            return contextElement != null && contextElement.SelectSingleNode(pattern) != null;
        }

        /// <summary>
        /// Pairs a metadata class, whose source node holds deny rules, with the exact value a
        /// rule's class attribute must have to apply.
        /// </summary>
        private class DenySource
        {
            private readonly MetadataClass FClass;
            private readonly string FClassAttributeFilter;

            private DenySource(MetadataClass @class, string classAttributeFilter)
            {
                this.FClass = @class;
                this.FClassAttributeFilter = classAttributeFilter;
            }

            /// <summary>
            /// For "A.B.C" this yields four sources: (A, "A.B.C"), then (A, "*.A.B.C"), (B,
            /// "*.B.C") and (C, "*.C"). The root class is matched by the full path, and each class
            /// on the path is matched by "*." followed by the suffix that starts at that class.
            /// </summary>
            private static DenySource[] GetSources(ApplicationMetadata metadata, string classPath)
            {
                var names = classPath.Split('.');
                var sources = new DenySource[names.Length + 1];
                sources[0] = new DenySource(metadata.Classes.Need(names[0]), classPath);
                for (int i = 0; i < names.Length; i++)
                {
                    sources[i + 1] = new DenySource(
                        metadata.Classes.Need(names[i]),
                        "*." + string.Join(".", names, i, names.Length - i)
                    );
                }
                return sources;
            }

            private bool IsDenied(MethodHandler methodHandler, string operation, string memberFilter)
            {
                var xpath = string.Format(
                    "deny[@class={0} and @operation={1} {2}]",
                    XPathLiteral(FClassAttributeFilter),
                    XPathLiteral(operation),
                    memberFilter
                );
                // Only direct "deny" children of the class's source node are examined. A rule with
                // neither "for" nor "for-not" never denies, and either condition alone is enough
                // to deny.
                foreach (XmlElement node in FClass.SourceNode.SelectNodes(xpath))
                {
                    String context;
                    context = GetAttribute(node, "for", String.Empty);
                    // The "for" value is passed as an XPath pattern evaluated against the current
                    // user's context element, not as a context name.
                    if (!string.IsNullOrEmpty(context) && methodHandler.ContextContains(context))
                    {
                        return true;
                    }
                    context = GetAttribute(node, "for-not", String.Empty);
                    if (!string.IsNullOrEmpty(context) && !methodHandler.ContextContains(context))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Denies as soon as any source along the path has a matching rule. The order of the
            /// sources only decides how early the loop stops.
            /// </summary>
            public static bool IsDenied(MethodHandler methodHandler, string classPath, string operation, string memberFilter)
            {
                var sources = GetSources(methodHandler.Session.Application.Metadata, classPath);
                foreach (var source in sources)
                {
                    if (source.IsDenied(methodHandler, operation, memberFilter))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true when no deny rule applies. NeedValidation is the switch that can bypass the
        /// rule lookup entirely.
        /// </summary>
        private bool OperationEnabled(string classPath, string operation, string memberFilter)
        {
            if (!NeedValidation())
                return true;
            return !DenySource.IsDenied(this, classPath, operation, memberFilter);
        }

        /// <summary>
        /// Keeps only rules that name no member, meaning property, object-view, method, attachment
        /// and search-form-template are absent or empty. Class-level operations are therefore
        /// denied only by class-wide rules.
        /// </summary>
        const string AllOperationFilter =
            "and (not(@property) or @property='') " +
            "and (not(@object-view) or @object-view='') " +
            "and (not(@method) or @method='') " +
            "and (not(@attachment) or @attachment='') " +
            "and (not(@search-form-template) or @search-form-template='')";

        private bool OperationEnabled(string classPath, string operation)
        {
            return OperationEnabled(classPath, operation, AllOperationFilter);
        }

        /// <summary>
        /// Matches rules that name this member or use "*". memberType becomes an attribute name
        /// unquoted, so it must be a valid XPath name, while memberName is quoted through
        /// XPathLiteral.
        /// </summary>
        private bool OperationEnabled(string classPath, string operation, string memberType, string memberName)
        {
            return OperationEnabled(classPath, operation, string.Format(
                "and (@{0}={1} or @{0}='*')",
                memberType,
                XPathLiteral(memberName)
            ));
        }

        protected enum ClassOperation
        {
            Get,
            Create,
            Modify,
            Delete
        }

        /// <summary>
        /// The lowercase strings must equal the values of the rules' operation attribute. The
        /// default branch is reached only for values cast from integers outside the enum.
        /// </summary>
        private static string ClassOperationToString(ClassOperation operation)
        {
            switch (operation)
            {
                case ClassOperation.Get: return "get";
                case ClassOperation.Create: return "create";
                case ClassOperation.Modify: return "modify";
                case ClassOperation.Delete: return "delete";
                default: throw new ArgumentException("Некорректный тип операции", "operation");
            }
        }

        protected bool ClassOperationEnabled(string classPath, ClassOperation operation)
        {
            return OperationEnabled(classPath, ClassOperationToString(operation));
        }

        protected enum PropertyOperation
        {
            Get,
            Modify
        }

        private static string PropertyOperationToString(PropertyOperation operation)
        {
            switch (operation)
            {
                case PropertyOperation.Get: return "get";
                case PropertyOperation.Modify: return "modify";
                default: throw new ArgumentException("Некорректный тип операции", "operation");
            }
        }

        /// <summary>
        /// Rules for the whole class do not cover this check, because the filter requires a
        /// matching property attribute.
        /// </summary>
        protected bool PropertyOperationEnabled(string classPath, string propertyName, PropertyOperation operation)
        {
            return OperationEnabled(classPath, PropertyOperationToString(operation), "property", propertyName);
        }

        protected enum ObjectViewOperation
        {
            Get
        }

        private static string ObjectViewOperationToString(ObjectViewOperation operation)
        {
            switch (operation)
            {
                case ObjectViewOperation.Get: return "get";
                default: throw new ArgumentException("Некорректный тип операции", "operation");
            }
        }

        /// <summary>
        /// Matches rules whose object-view attribute names this view or is "*".
        /// </summary>
        protected bool ObjectViewOperationEnabled(string classPath, string objectViewName, ObjectViewOperation operation)
        {
            return OperationEnabled(classPath, ObjectViewOperationToString(operation), "object-view", objectViewName);
        }

        protected enum AttachmentOperation
        {
            List,
            Get,
            Modify,
            Create,
            Delete
        }

        private static string AttachmentOperationToString(AttachmentOperation operation)
        {
            switch (operation)
            {
                case AttachmentOperation.List: return "list";
                case AttachmentOperation.Get: return "get";
                case AttachmentOperation.Modify: return "modify";
                case AttachmentOperation.Create: return "create";
                case AttachmentOperation.Delete: return "delete";
                default: throw new ArgumentException("Некорректный тип операции", "operation");
            }
        }

        protected bool AttachmentOperationEnabled(string classPath, AttachmentOperation operation)
        {
            return OperationEnabled(classPath, AttachmentOperationToString(operation), "attachment", "*");
        }

        protected bool NeedValidation()
        {
            return true;
        }

        /// <summary>
        /// Skips selector, id and extension properties and keeps the metadata order of the rest.
        /// </summary>
        private static MetadataProperty[] GetAllProperties(MetadataClass cls)
        {
            var properties = new List<MetadataProperty>();
            for (var i = 0; i < cls.Properties.Count; i++)
            {
                var property = cls.Properties[i];
                if (property.IsSelector || property.IsId || property.IsExtension)
                    continue;
                properties.Add(property);
            }
            return properties.ToArray();
        }

        /// <summary>
        /// Only the exact string "*" selects all properties. Otherwise the names are split on
        /// commas without trimming, so "a, b" looks up " b". The order and any duplicates of the
        /// list are kept.
        /// </summary>
        protected static MetadataProperty[] GetProperties(MetadataClass cls, string propertyNames)
        {
            if (propertyNames == "*")
            {
                return GetAllProperties(cls);
            }
            var names = propertyNames.Split(',');
            var result = new MetadataProperty[names.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = cls.Properties.Need(names[i]);
            }
            return result;
        }

        /// <summary>
        /// The mask strips flag bits from the data type, so a binary property still matches TypeBin
        /// when it carries extra flags.
        /// </summary>
        protected static bool IsBinary(MetadataProperty property)
        {
            DataType dataType = property.DataType & DataType.TypeMask;
            return dataType == DataType.TypeBin;
        }

        /// <summary>
        /// Writes nothing when the link reports an error or is unassigned. Otherwise the property
        /// element holds the linked object's id, plus an optional "object-view" child with its view
        /// text. The association reference is chosen by the linked object's class. A selector value
        /// goes into a separate sibling element on the object element, not inside the property
        /// element.
        /// </summary>
        protected void AppendLinkPropertyElement(XmlElement objectElement, DataObject obj, MetadataProperty property,
            bool includeLinkObjectView)
        {
            var refObj = obj.GetLink(property.Name);
            if (refObj.IsError)
                return;
            if (DataObject.Assigned(refObj))
            {
                var assocRef = property.Association.Refs.Need(refObj.Class);
                var propertyElement = CreateResponseElement(property.Name);
                objectElement.AppendChild(propertyElement);
                propertyElement.AppendChild(CreateResponseText(refObj.Id.ToString()));

                if (includeLinkObjectView)
                {
                    var linkObjectViewElement = CreateResponseElement("object-view");
                    propertyElement.AppendChild(linkObjectViewElement);
                    SetInnerText(linkObjectViewElement, refObj.GetView(assocRef.AssociationObjectView));
                }

                if (property.Association.Selector != null)
                {
                    var selectorElement = CreateResponseElement(property.Association.Selector.Name);
                    objectElement.AppendChild(selectorElement);
                    SetInnerText(selectorElement, assocRef.SelectorValue);
                }
            }
        }

        /// <summary>
        /// "{{null}}" marks an unassigned object or a null value. The id is checked before the null
        /// test, so an id property never yields the marker, and a link property yields the linked
        /// object's id.
        /// </summary>
        public static string GetPropertyXStrValue(DataObject obj, MetadataProperty property)
        {
            if (!DataObject.Assigned(obj))
                return "{{null}}";
            if (property.IsId)
                return obj.Id.ToString();
            if (obj[property].IsNull)
                return "{{null}}";
            if (property.IsLink)
                return obj.GetLink(property.Name).Id.ToString();
            return ValueToXStr(obj[property].UntypedValue);
        }

        public static String ValueToXStr(object value)
        {
            // DateTime values get a fixed day-first, 24-hour day.month.year format with seconds.
            // All other values go through XStrUtils.ToXStr.
            if (value is DateTime) return ((DateTime)value).ToString("dd.MM.yyyy HH:mm:ss");
            return XStrUtils.ToXStr(value);
        }

        /// <summary>
        /// Unlike GetPropertyXStrValue, this neither checks IsNull nor writes the "{{null}}"
        /// marker; the raw value goes straight to ValueToXStr.
        /// </summary>
        protected void AppendDataPropertyElement(XmlElement objectElement, DataObject obj, MetadataProperty property)
        {
            var propertyElement = CreateResponseElement(property.Name);
            objectElement.AppendChild(propertyElement);
            SetInnerText(propertyElement, ValueToXStr(obj[property].UntypedValue));
        }

        /// <summary>
        /// Removes every case-insensitive "property" followed by a word boundary, wherever it
        /// occurs. "NameProperty" becomes "Name", but "propertyName" is unchanged because a word
        /// character follows. Multiline has no effect because the pattern has no anchors.
        /// </summary>
        protected static string RemovePropertySuffix(string source)
        {
            return System.Text.RegularExpressions.Regex.Replace(source,
              @"property\b",
              string.Empty,
              System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// GetAttribute returns "" for a missing attribute, so missing and empty both give null.
        /// Non-numeric text makes int.Parse throw.
        /// </summary>
        protected static int? GetIntAttribute(XmlElement element, string attributeName)
        {
            string text = element.GetAttribute(attributeName);
            return string.IsNullOrEmpty(text) ? default(int?) : int.Parse(text);
        }

        /// <summary>
        /// bool.Parse accepts "true" or "false" in any letter case; text such as "1" throws.
        /// </summary>
        protected static bool? GetBoolAttribute(XmlElement element, string attributeName)
        {
            string text = element.GetAttribute(attributeName);
            return string.IsNullOrEmpty(text) ? default(bool?) : bool.Parse(text);
        }

        protected class ClassPath
        {
            /// <summary>
            /// Returns the last segment, so "A.B.C" gives "C", text without a dot comes back whole,
            /// and a trailing dot gives "".
            /// </summary>
            public static string GetClassName(string classPath)
            {
                if (string.IsNullOrEmpty(classPath))
                    return null;
                int delimPos = classPath.LastIndexOf('.') + 1;
                return delimPos > 0 ? classPath.Substring(delimPos) : classPath;
            }

            /// <summary>
            /// Returns the segment before the last one: "A.B.C" gives "B", and "A.B" gives "A"
            /// because the second search finds no dot and starts at 0. A path without a dot gives
            /// null.
            /// </summary>
            public static string GetParentClassName(string classPath)
            {
                if (string.IsNullOrEmpty(classPath))
                    return null;
                var delimPos = classPath.LastIndexOf('.');
                if (delimPos < 0)
                    return null;
                int partStart = classPath.LastIndexOf('.', delimPos - 1) + 1;
                return classPath.Substring(partStart, delimPos - partStart);
            }
        }
    }
}
