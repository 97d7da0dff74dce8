/*
 * Entity service for events, bound to a fixed database name.
 */
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class EventService : EntityService<Event>
    {
        public EventService() : base("adhawk")
        {
        }
    }
}
