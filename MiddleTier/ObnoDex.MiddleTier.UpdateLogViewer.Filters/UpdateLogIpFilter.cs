/*
 * Record-level filter that keeps records whose Ip equals the given string exactly. Class changes
 * pass through unchanged.
 */
namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>Записи с заданного адреса клиента.</summary>
    public class UpdateLogIpFilter : UpdateLogFilter
    {
        private readonly string FIp;

        public UpdateLogIpFilter(string ip)
        {
            FIp = ip;
        }

        protected override bool AcceptRecord(UpdateLogRecord record)
        {
            return record.Ip == FIp;
        }
    }
}
