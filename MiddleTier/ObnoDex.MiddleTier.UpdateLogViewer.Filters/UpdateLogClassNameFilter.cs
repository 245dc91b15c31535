/*
 * Keeps a class's changes only when its name equals the given one exactly, case included. Every
 * other class is dropped as null.
 */
namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Изменения объектов заданного класса.</summary>
    public class UpdateLogClassNameFilter : UpdateLogFilter
    {
        private readonly string FClassName;

        public UpdateLogClassNameFilter(string className)
        {
            FClassName = className;
        }

        protected override UpdateLogClassUpdates FilterClass(UpdateLogClassUpdates classUpdates)
        {
            return classUpdates.ClassName == FClassName ? classUpdates : null;
        }
    }
}
