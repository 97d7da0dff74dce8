/*
 * Entity service for Rating that passes a fixed name to its base.
 */
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class RatingService : EntityService<Rating>
    {
        public RatingService()
            : base("adhawk")
        {
        }
    }
}
