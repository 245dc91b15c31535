/*
 * A server control for choosing a reference to a DataObject, held in view state as a reference
 * string and resolved through the page's DataSession. At run time it renders a hidden field
 * carrying that string, a class selector, a description of the current object and action links. A
 * shared client script opens modal dialogs, writes the chosen reference into the hidden field and
 * submits the form. On postback LoadPostData stores the posted string and reports whether it
 * differs, so ValueChanged fires through RaisePostDataChangedEvent. In design mode only the
 * configured class names are drawn.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Web;

namespace Sydaza.ObnoDex.ServerUI
{

	[ToolboxData("<{0}:DataObjectBox runat=server></{0}:DataObjectBox>")]
	public class DataObjectBox : WebControl, IPostBackDataHandler
	{

		private DataSession GetSession()
		{
			// Only pages derived from WebPage supply a session; on any other page Value reads as
			// null.
			if (Page is WebPage)
				 return ((WebPage) Page).Session;
			else return null;
		}

		public DataObjectBox() : base(HtmlTextWriterTag.Div)
		{
		}

		public DataObject Value
		{
			get
			{
				DataSession session = GetSession();
				if (session == null) return null;
				return session.GetObjectFromRef(ObjectRef);
			}
			set
			{
				ObjectRef = DataObject.GetObjectRef(value);
			}
		}

		private string ObjectRef
		{
			get
			{
				string s = (string) ViewState["ObjectRef"];
				return (s != null) ? s : String.Empty;
			}
			set
			{
				// A null or empty reference removes the view state entry, so the getter then
				// returns String.Empty.
				if ((value == null) || (value.Length == 0)) ViewState.Remove("ObjectRef");
				else ViewState["ObjectRef"] = value;
			}
		}

		private EventHandler FValueChanged;
		public event EventHandler ValueChanged
		{
			add {FValueChanged += value;}
			remove {FValueChanged -= value;}
		}


		#region IPostBackDataHandler Members

		public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string oldValue = ObjectRef;
			string value = postCollection[postDataKey];
			// References are compared as plain strings, and any difference, including a cleared
			// field, replaces the stored reference and signals a change.
			if (value != oldValue)
			{
				ObjectRef = value;
				return true;
			}
			return false;
		}

		public virtual void RaisePostDataChangedEvent()
		{
			OnValueChanged(EventArgs.Empty);
		}

		protected virtual void OnValueChanged(EventArgs e)
		{
			if (FValueChanged != null)
				FValueChanged(this, e);
		}

		#endregion

		private string FClassNames;
		public string ClassNames
		{
			get {return (FClassNames != null) ? FClassNames : String.Empty;}
			set {FClassNames = value;}
		}

		private bool IsDesignMode
		{
			get {return Site != null && Site.DesignMode;}
		}

		private void RenderDesignTime(System.Web.UI.HtmlTextWriter output)
		{
			output.RenderBeginTag(TagKey);
			output.Write("[");
			output.RenderBeginTag(HtmlTextWriterTag.I);
			output.Write(ClassNames);
			output.RenderEndTag();
			output.Write("]");
			output.RenderEndTag();
		}

		private void RenderClassSelector(System.Web.UI.HtmlTextWriter output,
			int classCount, DataObject selected, string[] classNames, DataSession session)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Name, 
				this.ID + "ClassSelector");
			// With fewer than two class names the selector is hidden but still rendered, because
			// the client script reads its value as the class to list or create.
			if (classCount < 2) output.AddStyleAttribute("display", "none");
			if (DataObject.Assigned(selected))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Value, 
					selected.Class.Name);
			}
			output.RenderBeginTag(HtmlTextWriterTag.Select);
			for (int i = 0; i < classNames.Length; i++)
			{
				string name = classNames[i];
				// Entries left empty by splitting ClassNames are skipped, so they produce no
				// option.
				if (name.Length == 0) continue;
				output.AddAttribute(HtmlTextWriterAttribute.Value, name);
				output.RenderBeginTag(HtmlTextWriterTag.Option);
				output.Write(session.Application.Metadata.Classes.Need(name).Caption);
				output.RenderEndTag();
			}
			output.RenderEndTag();
			// The line break is added only when the selector has one class or none, which is also
			// when it is hidden.
			if (classCount <= 1) 
			{
				output.RenderBeginTag(HtmlTextWriterTag.Br);
				output.RenderEndTag();
			}
		}

		private static void RenderInfo(System.Web.UI.HtmlTextWriter output, DataObject selected)
		{
			output.AddStyleAttribute("border", "1 solid buttonshadow");
			output.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "window");
			output.AddStyleAttribute("padding", "2pt");
			output.AddStyleAttribute("margin-top", "1pt");
			output.RenderBeginTag(HtmlTextWriterTag.Div);
			// Shows a fixed caption when nothing is selected, otherwise the object's view text,
			// HTML-encoded.
			if (!DataObject.Assigned(selected)) output.Write("Не задан");
			else output.WriteEncodedText(selected.GetView(null));
			output.RenderEndTag();
		}

		private void RenderActionButton(System.Web.UI.HtmlTextWriter output, string text, 
			string onclick)
		{

			output.AddAttribute(HtmlTextWriterAttribute.Onclick, onclick);
			output.AddStyleAttribute("cursor", "hand");
			output.AddStyleAttribute(
				System.Web.UI.HtmlTextWriterStyle.Color, "blue");
			output.RenderBeginTag(HtmlTextWriterTag.Span);
			output.Write(text);
			output.RenderEndTag();
		}

		private void RenderActions(DataObject selected, HtmlTextWriter output)
		{
			// Both the edit and the create link send the 'create' action; the script opens the
			// existing object only when its class equals the selector's value and its id is
			// non-empty, otherwise it opens a blank form for the selected class.
			if (DataObject.Assigned(selected))
			{
				RenderActionButton(output, "Редактировать", 
					string.Format("javascript:DataObjectBoxAction('{0}', 'create');", ID));
			}
			else
			{
				RenderActionButton(output, "Создать",
					String.Format("javascript:DataObjectBoxAction('{0}', 'create');", ID));
			}
			output.Write(" | ");
			RenderActionButton(output, "Выбрать", 
				string.Format("javascript:DataObjectBoxAction('{0}', 'select');", ID));
			// The clear link appears only when an object is assigned.
			if (DataObject.Assigned(selected)) 
			{
				output.Write(" | ");
				RenderActionButton(output, "Очистить", 
					string.Format("javascript:DataObjectBoxAction('{0}', 'clear');", ID));
			}
		}
		
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender (e);
			// The script block is registered once per page under a fixed type and key, so only the
			// first box to pre-render supplies the form id and application URL built into it.
			if (IsDesignMode ||
				Page.ClientScript.IsClientScriptBlockRegistered(
					typeof(DataObjectBox), "Sydaza_ObnoDex_DataObjectBox")) return;
			
			// Climbs the parent chain to the enclosing HtmlForm, whose id the script uses to reach
			// the hidden field and to submit; without one it falls back to the id Form1.
			Control parent = Parent;
			while (parent != null && !(parent is System.Web.UI.HtmlControls.HtmlForm))
				 parent = parent.Parent;
			string controlId = (parent != null) ? parent.ID : "Form1";
			// The script splits the hidden value into a 12-character object id, a separator and
			// the class name; once a dialog returns a result, it stores that result, a colon and
			// the selector's class, then submits the form.
			Page.ClientScript.RegisterClientScriptBlock(
				typeof(DataObjectBox), "Sydaza_ObnoDex_DataObjectBox",
				"<script language=\"VBScript\">\r\noption explicit\r\nconst OBNODEX_PATH = \"/" + 
					GetSession().Application.Settings.Url +  "/obnodex/\"" +
				"\r\nsub DataObjectBoxAction(byval controlId, byval action)\r\n" +
				"dim className, objectId, selector, objectRef, result\r\n\r\n" +
				"set selector = document.all(controlId+ \"ClassSelector\")\r\n"+
				"set objectRef = " + controlId + "(controlId)\r\n" +
				"if (Len(objectRef.value) > 0) then\r\n" +
				"\tobjectId = Left(objectRef.value, 12)\r\n" +
				"\tclassName = Right(objectRef.value, Len(objectRef.value) - 13)\r\n" +
				"end if\r\nselect case action\r\n\tcase \"clear\"\r\n\t\tobjectRef.value = \"\"\r\n\t\t" +
				controlId + ".submit\r\n\tcase \"select\"\r\n\t\tresult = ShowModalDialog(OBNODEX_PATH & " +
				"\"object_list_form.asp?class=\" & selector.value, _\r\n\t\t\t\"modal\", \"center:yes; " +
				"help:no; resizable:yes; status:yes; dialogWidth:800px; dialogHeight: 600px;\")\r\n" +
				"\tcase \"create\"\r\n\t\tif (className = selector.value) and (Len(objectId) > 0) then\r\n" +
				"\t\t\tresult = ShowModalDialog(OBNODEX_PATH & \"object_data_form.asp?class=\" & className & \"&id=\" & objectId, _\r\n" +
				"\t\t\t\t\"modal\", \"dialogWidth:800px; dialogHeight: 600px; center:yes; help:no; resizable:yes; status:no\")\r\n" +
				"\t\telse\r\n\t\t\tresult = ShowModalDialog(OBNODEX_PATH & \"object_data_form.asp?class=\" & selector.value, _\r\n" +
				"\t\t\t\t\"modal\", \"dialogWidth:800px; dialogHeight: 600px; center:yes; help:no; resizable:yes; status:no\")\r\n" +
				"\t\tend if\r\nend select\r\n" +
				"if not IsEmpty(result) and not IsNull(result) then\r\n" +
				"\tobjectRef.value = result & \":\" & selector.value\r\n\t" +
				controlId + ".submit\r\n" +
				"end if\r\n" +
				"end sub\r\n" +
				"</script>");
		}

		private void RenderRunTime(System.Web.UI.HtmlTextWriter output)
		{
			bool refObjectDeleted = false;
			DataSession session = GetSession();
			DataObject selected = null;
			// A lookup that throws is taken to mean the referenced object was deleted; selected
			// stays null and a warning follows the info box.
			try
			{
				selected = session.GetObjectFromRef(ObjectRef);
			} 
			catch
			{
				refObjectDeleted = true;
			}

			// The hidden field is named by ID and carries the raw reference string that the client
			// script reads and rewrites.
			Page.ClientScript.RegisterHiddenField(ID, ObjectRef);
			output.RenderBeginTag(this.TagKey);

			int classCount = 0;
			// Class names are trimmed in place and only non-empty ones are counted; for example '
			// A, ,B' becomes A, an empty entry and B, with a count of 2.
			string[] classNames = ClassNames.Split(',');
			for (int i = 0; i < classNames.Length; i++)
			{
				string className = classNames[i].Trim();
				classNames[i] = className;
				if (className.Length > 0) classCount++;
			}
			RenderClassSelector(output, classCount, selected, classNames, session);

			RenderInfo(output, selected);
			if (refObjectDeleted)
			{
				output.Write(string.Format("<font color='red'><b>" +
					"Объект был удалён</b></font>"));
			}
			RenderActions(selected, output);

			output.RenderEndTag();
		}

		protected override void Render(System.Web.UI.HtmlTextWriter output)
		{
			if (IsDesignMode) 
				 RenderDesignTime(output);
			else RenderRunTime(output);
		}
	}
}
