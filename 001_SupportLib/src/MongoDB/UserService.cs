/*
 * Entity service for User that passes the same fixed name as RatingService.
 */
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class UserService : EntityService<User>
    {
        public UserService()
            : base("adhawk")
        {
        }
    }
}
