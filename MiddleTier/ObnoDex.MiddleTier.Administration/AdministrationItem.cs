/*
 * Wraps one XML element as an editable record whose properties are the element's attributes.
 * SetProperty writes the attribute and raises PropertyChanged with the old value, but only when
 * the new value differs.
 */
using System.Xml;

namespace ObnoDex.MiddleTier.Administration
{
	public class AdministrationItem
	{
		protected AdministrationSession _session;
		public event AdministrationItemPropertyChangedEventHandler PropertyChanged;

		public AdministrationSession Session
		{
			get { return _session; }
		}

		public XmlElement Data { get; private set; }

		public string GetProperty(string name)
		{
			return Data.GetAttribute(name);
		}

		public void SetProperty(string name, string value)
		{
			string oldValue = GetProperty(name);
			if (oldValue == value) return;
			Data.SetAttribute(name, value);
			if (PropertyChanged != null) PropertyChanged(this, new AdministrationItemPropertyChangedEventHandlerArgs(name, oldValue));
		}

		/// <summary>
		/// The owning list calls this right after the parameterless constructor, because until then
		/// Data is null and property access throws.
		/// </summary>
		internal void Initialize(AdministrationSession session, XmlElement data)
		{
			_session = session;
			Data = data;
		}
	}
}
