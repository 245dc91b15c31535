using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sydaza.ObnoDex.Runtime
{
	public partial class DataObject
	{
		/// <summary>
		/// Текст представления объекта (null - "default"). Скрипт представления - текст с вставками
		/// &lt;%= выражение %&gt;, где выражение - строки "..." и пути, соединённые через &amp;.
		/// Путь: [Свойство], Ссылка.Свойство, ИмяПотомка.Свойство (значения потомков через ", "),
		/// имя виртуального свойства представления или имя представления объекта по ссылке.
		/// Без представления "default" его текст - id объекта; у пустого объекта - пустая строка.
		/// </summary>
		public string GetView(string viewName)
		{
			if (IsNull)
				return "";
			MetadataObjectView view = Class.ObjectViews.Find(viewName ?? "default");
			if (view == null)
			{
				if (viewName == null || viewName == "default")
					return Id.ToString();
				throw new ObnoDexException(string.Format("Не найдено представление объекта \"{0}\" в классе \"{1}\".", viewName, Class.Name));
			}
			StringBuilder result = new StringBuilder();
			foreach (Match part in Regex.Matches(view.Script, @"<%=(.*?)%>|((?:(?!<%).)+)|(<%.*?%>)", RegexOptions.Singleline))
			{
				if (part.Groups[2].Success)
					result.Append(part.Groups[2].Value);
				else if (part.Groups[1].Success)
					result.Append(EvaluateViewExpression(view, part.Groups[1].Value));
				else
					throw new ObnoDexException(string.Format("Представление \"{0}\" класса \"{1}\": поддерживаются только вставки <%= %>.", view.Name, Class.Name));
			}
			return result.ToString();
		}

		/// <summary>Представление для вывода в HTML; для ненайденного объекта - исключение.</summary>
		public string GetViewHtml(string viewName)
		{
			if (IsError)
				throw new ObnoDexException(string.Format("Не найден объект {0}[{1}].", Class.Name, Id));
			return System.Web.HttpUtility.HtmlEncode(GetView(viewName));
		}

		private string EvaluateViewExpression(MetadataObjectView view, string expression)
		{
			StringBuilder result = new StringBuilder();
			foreach (Match term in Regex.Matches(expression, "\\s*(?:\"((?:[^\"]|\"\")*)\"|([^&\"]+?))\\s*(?:&|$)"))
			{
				if (term.Groups[1].Success)
					result.Append(term.Groups[1].Value.Replace("\"\"", "\""));
				else
					result.Append(GetViewPathText(view, term.Groups[2].Value.Replace("[", "").Replace("]", "").Trim()));
			}
			return result.ToString();
		}

		private string GetViewPathText(MetadataObjectView view, string path)
		{
			MetadataVirtualProperty virtualProperty = view.VirtualProperties.FirstOrDefault(p => p.Name == path);
			if (virtualProperty == null)
				return GetPathText(path);
			try
			{
				return GetPathText(VirtualPropertyPath(virtualProperty));
			}
			catch (Exception)
			{
				if (FSession.IgnoreErrorsInObjectViewVirtualProperties)
					return "";
				throw;
			}
		}

		/// <summary>Путь виртуального свойства: ссылка или IdentName потомка, затем свойство или представление.</summary>
		private static string VirtualPropertyPath(MetadataVirtualProperty virtualProperty)
		{
			MetadataAssociation association = virtualProperty.SourceMember as MetadataAssociation;
			string member = association != null ? association.Property.Name : ((MetadataChildRef)virtualProperty.SourceMember).ChildClass.IdentName;
			return string.IsNullOrEmpty(virtualProperty.RefMemberName) ? member : member + "." + virtualProperty.RefMemberName;
		}

		/// <summary>Текст по пути от объекта: свойство, ссылка, потомки или представление.</summary>
		private string GetPathText(string path)
		{
			if (IsNull)
				return "";
			int dot = path.IndexOf('.');
			string member = dot < 0 ? path : path.Substring(0, dot);
			string rest = dot < 0 ? null : path.Substring(dot + 1);
			MetadataProperty property = Class.Properties.Find(member);
			if (property != null && property.IsLink)
				return rest == null ? GetLink(property).GetView(null) : GetLink(property).GetPathText(rest);
			if (property != null)
				return this[property].ToString();
			if (Class.ObjectViews.Find(member) != null)
				return GetView(member);
			IEnumerable<DataObject> children = GetChilds(member);
			return string.Join(", ", children.Select(child => rest == null ? child.GetView(null) : child.GetPathText(rest)));
		}
	}
}
