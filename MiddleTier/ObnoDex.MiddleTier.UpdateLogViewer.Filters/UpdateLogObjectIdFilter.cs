/*
 * Keeps, in every operation group, only the objects whose id equals the given one, with all their
 * properties. A class with no such object becomes null.
 */
namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Изменения объекта с заданным идентификатором.</summary>
    public class UpdateLogObjectIdFilter : UpdateLogFilter
    {
        private readonly string FObjectId;

        public UpdateLogObjectIdFilter(string objectId)
        {
            FObjectId = objectId;
        }

        protected override UpdateLogClassUpdates FilterClass(UpdateLogClassUpdates classUpdates)
        {
            return Select(classUpdates, true, true, true, id => id == FObjectId, null);
        }
    }
}
