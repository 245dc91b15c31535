/*
 * Carries the name of a changed attribute and the value it held before the change, so handlers can
 * react to renames.
 */
namespace ObnoDex.MiddleTier.Administration
{
	public class AdministrationItemPropertyChangedEventHandlerArgs
	{
		public readonly string PropertyName;
		public readonly string OriginalValue;

		public AdministrationItemPropertyChangedEventHandlerArgs(string name, string originalValue)
		{
			PropertyName = name;
			OriginalValue = originalValue;
		}
	}
}
