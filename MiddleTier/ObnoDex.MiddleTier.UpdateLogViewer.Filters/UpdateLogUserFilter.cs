namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Записи пользователей, в учётной записи которых есть заданный текст (без учёта регистра).</summary>
    public class UpdateLogUserFilter : UpdateLogFilter
    {
        private readonly string FUser;

        public UpdateLogUserFilter(string user)
        {
            FUser = user;
        }

        protected override bool AcceptRecord(UpdateLogRecord record)
        {
            // A null account never matches; see ContainsText.
            return ContainsText(record.User, FUser);
        }
    }
}
