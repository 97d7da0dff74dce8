/*
 * A generic contract over a MongoDB collection of entities with string ids. It offers single-item
 * create, read, update and delete, plus synchronous and asynchronous batch inserts.
 */
using MongoDB.Driver;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SupportLib.MongoDB
{
    public interface IEntityService<T> where T : IMongoEntity
    {
        IMongoCollection<T> Collection { get; }

        T Create(T entity);
        void Delete(string id);
        T GetById(string id);
        T Update(T entity);
        void InsertBatch(IEnumerable<T> entities);
        Task InsertBatchAsync(IEnumerable<T> entities);
    }
}
