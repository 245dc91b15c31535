/*
 * A text box control that keeps a DateTime in view state and raises ValueChanged when a postback
 * changes it. LoadPostData parses the posted text and reports whether the value changed. The page
 * then calls RaisePostDataChangedEvent. Render writes the value back as a short date, and
 * DateTime.MinValue stands for an empty box.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;

namespace Sydaza.ObnoDex.Activity
{
	[
	ToolboxData("<{0}:DateTimeBox runat=server></{0}:DateTimeBox>")
	]
	public class DateTimeBox : WebControl, IPostBackDataHandler
	{
		#region IPostBackDataHandler Members

		public System.DateTime Value
		{
			get
			{
				object value = ViewState["Value"];
				// An unset value reads as DateTime.MinValue, the same value an empty box posts, so
				// an empty box round-trips without reporting a change.
				return (value != null) ? (DateTime) value : DateTime.MinValue;
			}
			set {ViewState["Value"] = value;}
		}

		private EventHandler FValueChanged;
		public event EventHandler ValueChanged
		{
			add {FValueChanged += value;}
			remove {FValueChanged -= value;}
		}

		public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			DateTime oldValue = Value;
			string value = postCollection[postDataKey];
			DateTime newValue = DateTime.MinValue;
			// Empty text maps to MinValue, while text that fails to parse (including a missing
			// key, which gives null) leaves Value unchanged and reports no change.
			if (value != "" && !DateTime.TryParse(value, out newValue))
				return false;
			if (!oldValue.Equals(newValue))
			{
				Value = newValue;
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

		protected override void Render(HtmlTextWriter output)
		{
			string text = (Value.Equals(DateTime.MinValue)) ? String.Empty : Value.ToShortDateString();
			output.Write(String.Format("<INPUT type='text' name='{0}' value='{1}' {2}>", 
				UniqueID, text, (Enabled ? "" :"disabled")));
		}

	}
}
