/*
 * Reads play log records through the base entity service, passing a fixed name to the base
 * constructor. Get builds a filter in which registration keys, the time window and the optional
 * file and user lists must all match. It returns the matches read from the base Collection.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SupportLib.DataContracts;

namespace SupportLib.MongoDB
{
    public class PlayLogService : EntityService<PlayLog>
    {
        public PlayLogService() : base("revel")
        {
            
        }

        /// <summary>
        /// The registration keys are lowercased before matching, so only records stored in
        /// lowercase can match. Both date bounds are inclusive. An empty fileIds or userIds list
        /// adds no condition, which means any file or user matches.
        /// </summary>
        public async Task<IEnumerable<PlayLog>> Get(IEnumerable<string> regKey, DateTime startDate, DateTime endDate, IEnumerable<int?> fileIds, IEnumerable<int?> userIds)
        {
            var filter = Builders<PlayLog>.Filter.In(o => o.RegistrationKey, regKey.Select(p => p.ToLower()))
                & Builders<PlayLog>.Filter.Gte(o => o.Timestamp, startDate)
                & Builders<PlayLog>.Filter.Lte(o => o.Timestamp, endDate);

            if (fileIds.Count() > 0)
            {
                filter = filter & Builders<PlayLog>.Filter.In(o => o.FileId, fileIds);
            }
            if (userIds.Count() > 0)
            {
                filter = filter & Builders<PlayLog>.Filter.In(o => o.UserId, userIds);
            }

            // ToEnumerable wraps the cursor, so results are pulled from the server as the caller
            // enumerates them.
            return (await Collection.FindAsync(filter)).ToEnumerable();
        }
    }
}
