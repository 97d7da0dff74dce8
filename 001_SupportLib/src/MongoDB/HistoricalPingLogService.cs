/*
 * Entity service for historical ping logs, kept in its own fixed database.
 */
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class HistoricalPingLogService : EntityService<HistoricalPingLog>
    {

        public HistoricalPingLogService()
            : base("revel")
        {

        }

    }
}
