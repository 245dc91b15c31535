/*
 * A context record whose roles and policies are child elements tagged with a type attribute. The
 * context listens to its own PropertyChanged event. When its name changes, it rewrites ContextName
 * on every user in the session that still holds the old name, which keeps User.Context lookups
 * working after a rename.
 */
using System.Collections.Generic;

namespace ObnoDex.MiddleTier.Administration
{
	public class Context : AdministrationItem
	{
		public Context()
		{
			PropertyChanged += OnPropertyChanged;
		}

		private void OnPropertyChanged(AdministrationItem sender, AdministrationItemPropertyChangedEventHandlerArgs propertyChangedEventArgs)
		{
			// Only a change to "name" matters here. Users are compared by exact match against the
			// original value.
			if (propertyChangedEventArgs.PropertyName == "name")
				foreach (User user in _session.Users)
					if (user.ContextName == propertyChangedEventArgs.OriginalValue) user.ContextName = Name;
		}

		public string Name
		{
			get { return GetProperty("name"); }
			set { SetProperty("name", value); }
		}

		public string Caption
		{
			get { return GetProperty("caption"); }
			set { SetProperty("caption", value); }
		}

		public string EntryPoint
		{
			get { return GetProperty("entry-point"); }
			set { SetProperty("entry-point", value); }
		}

		private IEnumerable<string> GetChildrenNames(string typeAttributeFilter)
		{
			// Returns the tag names of direct children whose type attribute equals the filter. For
			// example, a child <admin type="role"/> yields "admin" for the filter "role".
			System.Xml.XmlNodeList nodeList = Data.SelectNodes("*[@type='" + typeAttributeFilter + "']");
			string[] result = new string[nodeList.Count];
			for (int i = 0; i < result.Length; i++) result[i] = nodeList[i].Name;
			return result;
		}

		public IEnumerable<string> RoleNames
		{
			get { return GetChildrenNames("role"); }
		}

		public IEnumerable<string> PolicyNames
		{
			get { return GetChildrenNames("policy"); }
		}

		public bool IsPolicyEnabled(string policyName)
		{
			// A policy counts as enabled when a child element with that exact tag name and type
			// "policy" exists. The comparison is case-sensitive.
			foreach (string name in PolicyNames) if (name == policyName) return true;
			return false;
		}

		public bool IsRoleEnabled(string roleName)
		{
			foreach (string name in RoleNames) if (name == roleName) return true;
			return false;
		}
	}
}
