/*
 * A security role with a name and a display caption, each stored as an attribute of its XML
 * element.
 */
namespace ObnoDex.MiddleTier.Administration
{
	public class SecurityRole : AdministrationItem
	{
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
	}
}
