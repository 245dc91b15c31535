/*
 * Keeps only the chosen operation groups, each with all its objects and properties. For example,
 * (true, false, false) leaves only new objects, and a class that had none becomes null.
 */
namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Только созданные, изменённые и (или) удалённые объекты.</summary>
    public class UpdateLogOperationFilter : UpdateLogFilter
    {
        private readonly bool FNeedNew;
        private readonly bool FNeedModified;
        private readonly bool FNeedDeleted;

        public UpdateLogOperationFilter(bool needNew, bool needModified, bool needDeleted)
        {
            FNeedNew = needNew;
            FNeedModified = needModified;
            FNeedDeleted = needDeleted;
        }

        protected override UpdateLogClassUpdates FilterClass(UpdateLogClassUpdates classUpdates)
        {
            return Select(classUpdates, FNeedNew, FNeedModified, FNeedDeleted, null, null);
        }
    }
}
