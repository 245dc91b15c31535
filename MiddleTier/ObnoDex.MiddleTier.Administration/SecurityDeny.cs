/*
 * Describes one deny rule as string attributes: a class, property, object view and method, with
 * their captions, plus for, for-not, operation and attachment values. Each property reads or
 * writes one XML attribute through the base class, so a setter raises PropertyChanged only on a
 * real change.
 */
namespace ObnoDex.MiddleTier.Administration
{
	public class SecurityDeny : AdministrationItem
	{
		/// <summary>
		/// Stored attribute names differ from the property names. For example, ClassName is saved
		/// as "class" and ObjectViewName as "object-view".
		/// </summary>
		public string ClassName
		{
			get { return GetProperty("class"); }
			set { SetProperty("class", value); }
		}

		public string ClassCaption
		{
			get { return GetProperty("class-caption"); }
			set { SetProperty("class-caption", value); }
		}

		public string PropertyName
		{
			get { return GetProperty("property"); }
			set { SetProperty("property", value); }
		}

		public string PropertyCaption
		{
			get { return GetProperty("property-caption"); }
			set { SetProperty("property-caption", value); }
		}

		public string ObjectViewName
		{
			get { return GetProperty("object-view"); }
			set { SetProperty("object-view", value); }
		}

		public string ObjectViewCaption
		{
			get { return GetProperty("object-view-caption"); }
			set { SetProperty("object-view-caption", value); }
		}

		public string MethodName
		{
			get { return GetProperty("method"); }
			set { SetProperty("method", value); }
		}

		public string For
		{
			get { return GetProperty("for"); }
			set { SetProperty("for", value); }
		}

		public string ForNot
		{
			get { return GetProperty("for-not"); }
			set { SetProperty("for-not", value); }
		}

		public string Operation
		{
			get { return GetProperty("operation"); }
			set { SetProperty("operation", value); }
		}

		public string Attachment
		{
			get { return GetProperty("attachment"); }
			set { SetProperty("attachment", value); }
		}
	}
}
