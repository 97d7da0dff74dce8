/*
 * Generic create, read, update and delete operations over one MongoDB collection, each in a
 * blocking and an async form. A derived service passes a database name to the constructor, which
 * builds a connection handler, and every method then works on that handler's collection, matching
 * documents by the entity's string Id. The write methods return the entity object they were given
 * rather than reading it back from the store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SupportLib.MongoDB
{
    /// <summary>
    /// Implements IEntity Service
    /// </summary>
    public abstract class EntityService<T> : IEntityService<T> where T : IMongoEntity
    {
        /// <summary>
        /// Built once per service instance in the constructor and shared by all of its methods.
        /// </summary>
        protected readonly MongoConnectionHandler<T> MongoConnectionHandler;

        protected EntityService(string databaseName)
        {
            MongoConnectionHandler = new MongoConnectionHandler<T>(databaseName);
        }

        public IMongoCollection<T> Collection { get { return MongoConnectionHandler.MongoCollection; } }

        /// <summary>
        /// Adds the specified new record.
        /// </summary>
        public virtual T Create(T entity)
        {
            MongoConnectionHandler.MongoCollection.InsertOne(entity);
            return entity;
        }

        public virtual async Task<T> CreateAsync(T entity)
        {
            await MongoConnectionHandler.MongoCollection.InsertOneAsync(entity);
            return entity;
        }

        /// <summary>
        /// Deletes by Id
        /// </summary>
        public virtual void Delete(string id)
        {
            // Removes at most one document; an id with no match deletes nothing and raises no
            // error.
            MongoConnectionHandler.MongoCollection.DeleteOne(x => x.Id == id);
        }

        /// <summary>
        /// Deletes by Id
        /// </summary>
        public virtual async Task DeleteAsync(string id)
        {
            await MongoConnectionHandler.MongoCollection.DeleteOneAsync(x => x.Id == id);
        }

        /// <summary>
        /// Returns by ID
        /// </summary>
        public virtual T GetById(string id)
        {
            // Limit(1) stops the query after one document; with no match the type's default value
            // is returned.
            return MongoConnectionHandler.MongoCollection.Find(x => x.Id == id).Limit(1).FirstOrDefault();
        }

        public virtual async Task<T> GetByIdAsync(string id)
        {
            return await MongoConnectionHandler.MongoCollection.Find(x => x.Id == id).Limit(1).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Updates the current entity
        /// </summary>
        public virtual T Update(T entity)
        {
            // Replaces the whole stored document whose Id equals the entity's; with no match
            // nothing is written, since no upsert option is set, yet the entity is still returned.
            MongoConnectionHandler.MongoCollection.ReplaceOne(x => x.Id == entity.Id, entity);
            return entity;
        }

        /// <summary>
        /// Updates the current entity
        /// </summary>
        public virtual async Task<T> UpdateAsync(T entity)
        {
            await MongoConnectionHandler.MongoCollection.ReplaceOneAsync(x => x.Id == entity.Id, entity);
            return entity;
        }

        public virtual void InsertBatch(IEnumerable<T> entities)
        {
            // An unordered insert lets the server go on inserting the remaining documents after
            // one fails, and any validation rules on the collection are skipped.
            MongoConnectionHandler.MongoCollection.InsertMany(entities, new InsertManyOptions()
            {
                IsOrdered = false,
                BypassDocumentValidation = true
            });
        }

        public virtual async Task InsertBatchAsync(IEnumerable<T> entities)
        {
            await MongoConnectionHandler.MongoCollection.InsertManyAsync(entities, new InsertManyOptions()
            {
                IsOrdered = false,
                BypassDocumentValidation = true
            });
        }
    }
}
