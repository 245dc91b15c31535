/*
 * Keeps only the named property in every group, matched exactly, and drops objects that lack it. A
 * class where no object has the property becomes null.
 */
namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Значения и изменения заданного свойства; объекты без него отбрасываются.</summary>
    public class UpdateLogPropertyNameFilter : UpdateLogFilter
    {
        private readonly string FPropertyName;

        public UpdateLogPropertyNameFilter(string propertyName)
        {
            FPropertyName = propertyName;
        }

        protected override UpdateLogClassUpdates FilterClass(UpdateLogClassUpdates classUpdates)
        {
            return Select(classUpdates, true, true, true, null, name => name == FPropertyName);
        }
    }
}
