/*
 * Base for one section of a class documentation page. A derived class supplies prebuilt rows along
 * with a caption, an image name and a member type. GenerateHtml writes an icon-and-caption header
 * followed by the rows in an indented div, or writes nothing when there are no rows. Static
 * helpers build cell content: spans with CSS classes for names, types, values, captions and
 * warnings; arrow links to class.aspx for referenced classes; type text for properties; and nested
 * tables of lookup values. CreateRows turns an item collection into rows through a delegate, and
 * GetNameTypeCaptionCells selects the mixed layout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public abstract class ClassSection : HtmlBuilder
    {
        public readonly ClassHtmlBuilder ClassBuilder;
        public readonly string Caption;
        public readonly string MemberType;
        public readonly string Image;
        /// <summary>
        /// Fixed at construction. BodyIsEmpty depends on it, so it must not be null.
        /// </summary>
        public readonly Row[] Rows;

        protected ClassSection(ClassHtmlBuilder classBuilder, string caption, string memberType, string image, Row[] rows)
        {
            ClassBuilder = classBuilder;
            Caption = caption;
            MemberType = memberType;
            Image = image;
            Rows = rows;
        }

        public MetadataClass Class
        {
            get { return ClassBuilder.Class; }
        }

        protected delegate Row CreateRow<in ItemType>(MetadataClass cls, ItemType item);

        /// <summary>
        /// foreach casts each item of the non-generic collection to ItemType, throwing
        /// InvalidCastException for an item of another type. Rows keep the order of the items.
        /// </summary>
        protected static Row[] CreateRows<ItemType>(MetadataClass cls, IEnumerable items, CreateRow<ItemType> createRow)
        {
            var rows = new List<Row>();
            foreach (ItemType item in items)
            {
                rows.Add(createRow(cls, item));
            }
            return rows.ToArray();
        }

        public void GenerateHtml(StringBuilder html)
        {
            // An empty section writes nothing, not even its caption.
            if (BodyIsEmpty)
            {
                return;
            }

            // Image is a file name without extension; for example, "props" resolves to props.png
            // in the development image folder.
            html.AppendFormat("<table style='margin-top: 8pt'><tr><td valign=top width=16><img src='/obnodex/img/development/{0}.png'></td><td valign=top style='color: silver; font-size: 12pt;'>{1}</td></tr></table>", Image, Caption);

            html.Append("<div style='padding-left: 24;'>");
            GenerateBodyHtml(html);
            html.Append("</div>");
        }

        public string GetHtml()
        {
            var html = new StringBuilder();
            GenerateHtml(html);
            return html.ToString();
        }

        /// <summary>
        /// Writes only the rows, with no header, and writes even when there are no rows.
        /// </summary>
        public string GetBodyHtml()
        {
            var html = new StringBuilder();
            GenerateBodyHtml(html);
            return html.ToString();
        }

        protected static string GetClassRefNameHtml(MetadataClass cls)
        {
            // The name span is followed by an arrow link to the class page.
            // GetClassRefInformationHtml does the same with a type span instead.
            return GetNameHtml(cls.Name) + "<a style='text-decoration: none;' href='class.aspx?class=" + cls.Name + "'>&nbsp;&rarr;&nbsp;</a>";
        }

        protected static string GetClassRefInformationHtml(MetadataClass cls)
        {
            return GetTypeHtml(cls.Name) + "<a style='text-decoration: none;' href='class.aspx?class=" + cls.Name + "'>&nbsp;&rarr;&nbsp;</a>";
        }

        protected static string GetPropAndFieldNames(string imageName, MetadataProperty property)
        {
 
            // When the data field differs from the property name, it is appended in grey
            // parentheses, as in "Code (CODE_F)".
            return
				(property.Name == property.DataField ? property.Name : property.Name + " <font color=grey>(" + property.DataField + ")</font>");
        }

        protected static string GetAssociationTypeHtml(MetadataAssociation association)
        {
            // A single reference is shown as a plain link. Several references become a table whose
            // header holds the selector name, followed by one row per referenced class with its
            // selector value.
            if (association.Refs.Count == 1)
            {
                return GetClassRefInformationHtml(association.Refs[0].RefClass);
            }
            string html = "<table cellspacing='0' cellpadding='0' class='noborder'><tr><td>&nbsp;</td><td style='color:gray'>" + association.Selector.Name + "</td></tr>";
            for (int i = 0; i < association.Refs.Count; ++i)
            {
                MetadataAssociationRef item = association.Refs[i];
                html += "<tr><td style='padding-left:10pt; padding-right:4pt'>" + GetClassRefInformationHtml(item.RefClass) + "</td><td style='color:gray'>" + item.SelectorValue + "</td></tr>";
            }
            return html + "</table>";
        }

        protected static string GetValueType(MetadataProperty prop)
        {

            // Sized types show DataLength in brackets; for example, MetaString with length 50
            // gives "string[50]". Unknown types give "?".
            switch (prop.DataType)
            {
                case DataType.SchemaBinary: return "binary[" + prop.DataLength + "]";
                case DataType.MetaBoolean: return "boolean";
                case DataType.MetaCurrency: return "currency";
                case DataType.MetaDate: return "date";
                case DataType.MetaDateTime: return "dateTime";
                case DataType.MetaDuration: return "binary[" + prop.DataLength + "]";
                case DataType.MetaDouble: return "double";
                case DataType.MetaInteger: return "integer";
                case DataType.MetaText: return "text[" + prop.DataLength + "]";
                case DataType.MetaTimestamp: return "binary[" + prop.DataLength + "]";
                case DataType.MetaString: return "string[" + prop.DataLength + "]";
                case DataType.MetaTime: return "time";
                default:
                    return "?";
                    
            }
			
        }

		protected static string GetValueHtml(string value)
		{
			return "<span class=element-value>" + ToHtml(value) + "</span>";
		}

		protected static string GetNameHtml(string name)
		{
			return "<span class=element-name>" + ToHtml(name) + "</span>";
		}

		protected static string GetCaptionHtml(string caption)
		{
			return "<span class=element-caption>" + ToHtml(caption) + "</span>";
		}

		protected static string GetTypeHtml(string type)
		{
			return "<span class=element-type>" + ToHtml(type) + "</span>";
		}

		protected static string GetWarningHtml(string warning, string hint)
		{
			// The hint becomes a tooltip through the title attribute.
			return "<span class=element-warning title='" + hint + "'>" + ToHtml(warning) + "</span>";
		}

		protected static string GetPropertyNameHtml(MetadataProperty property)
		{
			if (property.Name == property.DataField)
			{
				return GetNameHtml(property.Name);
			}
			else
			{
				// A property whose table field has a different name is flagged with a warning span
				// that explains the difference.
				return GetNameHtml(property.Name) + GetWarningHtml(" (" + property.DataField + ")", "Имя поля в таблице отличается от имени свойства");
			}
		}

		protected static string GetPropertyTypeHtml(MetadataProperty property)
		{
			StringBuilder html = new StringBuilder();
			if (property.IsLink)
			{
				html.Append(GetAssociationTypeHtml(property.Association));
			}
			else
			{
				html.Append(GetTypeHtml(GetValueType(property)));
			}
			// Lookup values are appended below the type as a nested table, with one
			// value-and-caption row for each value.
			if(property.LookupValues.Count > 0)
			{
				html.Append("<div style='margin-left:18pt'>");
				html.Append(Row.GenerateTableOuterHtml(CreateRows<MetadataLookupValue>(property.Class, property.LookupValues, CreateLookupValueRow), null));
				html.Append("</div>");
			}
			return html.ToString();
		}

		/// <summary>
		/// Puts everything in one cell: name and type separated by a space, with the caption in an
		/// indented div underneath.
		/// </summary>
		protected static Cell[] GetNameTypeCaptionCellsLinear(string nameHtml, string typeHtml, string captionHtml)
		{
			// name type
			// description

			StringBuilder nameAndType = new StringBuilder();
			if (!string.IsNullOrEmpty(nameHtml))
			{
				nameAndType.Append(nameHtml);
			}
			if (!string.IsNullOrEmpty(typeHtml))
			{
				if (nameAndType.Length > 0)
				{
					nameAndType.Append(" ");
				}
				nameAndType.Append(typeHtml);
			}

			if (!string.IsNullOrEmpty(captionHtml))
			{
				nameAndType.Append("<div style='padding-left: 16pt;'>");
				nameAndType.Append(captionHtml);
				nameAndType.Append("</div>");
			}
			return new Cell[]
                {
                    new Cell(nameAndType.ToString())
                };
		}

		/// <summary>
		/// Gives one cell per non-empty part, so a row may hold anywhere from zero to three cells.
		/// </summary>
		protected static Cell[] GetNameTypeCaptionCellsTabular(string nameHtml, string typeHtml, string captionHtml)
		{
			// name type caption
			
			List<Cell> cells = new List<Cell>();
			if (!string.IsNullOrEmpty(nameHtml))
			{
				cells.Add(new Cell(nameHtml));
			}
			if (!string.IsNullOrEmpty(typeHtml))
			{
				cells.Add(new Cell(typeHtml));
			}
			if (!string.IsNullOrEmpty(captionHtml))
			{
				cells.Add(new Cell(captionHtml));
			}
			
			return cells.ToArray();
		}

		/// <summary>
		/// Joins name and type with a colon in the first cell and puts the caption in a second
		/// cell. For example, "Id" and "string[36]" give "Id: string[36]", and an empty name leaves
		/// just the type with no colon.
		/// </summary>
		protected static Cell[] GetNameTypeCaptionCellsMixed(string nameHtml,
			string typeHtml, string captionHtml)
		{
			// name: type
			// description
			
			List<Cell> cells = new List<Cell>();
			string nameAndType = nameHtml;
			if (!string.IsNullOrEmpty(typeHtml))
			{
				if (!string.IsNullOrEmpty(nameAndType))
				{
					nameAndType += ": ";
				}
				nameAndType += typeHtml;
			}
			if (!string.IsNullOrEmpty(nameAndType))
			{
				cells.Add(new Cell(nameAndType));
			}
			if (!string.IsNullOrEmpty(captionHtml))
			{
				cells.Add(new Cell(captionHtml));
			}
			return cells.ToArray();
		}

		protected static Cell[] GetNameTypeCaptionCells(string nameHtml,
			string typeHtml, string captionHtml)
		{
			// Every caller gets the mixed layout, so changing this line switches the layout for
			// all sections.
			return GetNameTypeCaptionCellsMixed(nameHtml, typeHtml, captionHtml);
		}

		private static Row CreateLookupValueRow(MetadataClass cls, MetadataLookupValue lookupValue)
		{
			return new Row(
				GetValueHtml(lookupValue.Value),
				GetCaptionHtml(lookupValue.Caption));
		}

        public bool BodyIsEmpty
        {
            get
            {
                return Rows.Length==0;
            }
        }

        public void GenerateBodyHtml(StringBuilder html)
        {
            string className = ClassBuilder.Class.Name;
            // The rows are rendered together with the section's member type and the class name,
            // which Row.GenerateTableOuterHtml receives alongside the builder.
            ObnoDex.Development.Web.Html.Row.GenerateTableOuterHtml(Rows, ClassBuilder, html, MemberType, className);
        }
    }
}
