using System.Linq;

namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Записи, в стеке которых есть элемент с заданным текстом (без учёта регистра).</summary>
    public class UpdateLogStackFilter : UpdateLogFilter
    {
        private readonly string FStack;

        public UpdateLogStackFilter(string stack)
        {
            FStack = stack;
        }

        protected override bool AcceptRecord(UpdateLogRecord record)
        {
            // A record with a null stack is rejected. One matching stack item is enough.
            return record.Stack != null && record.Stack.Any(item => ContainsText(item, FStack));
        }
    }
}
