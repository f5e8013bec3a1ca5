// Stand-in for Storage Client Library 1.7's TableServiceContext: it tracks the entities it is told of,
// as a data service context does, and on save sends them as WindowsAzure.Storage 9.3.3 table operations,
// whose client retries as its default retry policy says.
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class TableServiceContext
    {
        private enum State { Unchanged, Added, Modified, Deleted }

        private class Tracked
        {
            public string TableName;
            public ITableEntity Entity;
            public State State;
        }

        private readonly Storage.Table.CloudTableClient client;
        private readonly List<Tracked> tracked = new List<Tracked>();

        internal TableServiceContext(Storage.Table.CloudTableClient client)
        {
            this.client = client;
        }

        // The table's LINQ query: Where, ToList and FirstOrDefault run on the service.
        public IQueryable<T> CreateQuery<T>(string tableName) where T : ITableEntity, new()
        {
            return client.GetTableReference(tableName).CreateQuery<T>();
        }

        public void AddObject(string tableName, ITableEntity entity)
        {
            tracked.Add(new Tracked { TableName = tableName, Entity = entity, State = State.Added });
        }

        // A null ETag makes a later update an insert-or-update; "*" matches any stored entity.
        public void AttachTo(string tableName, ITableEntity entity, string etag)
        {
            entity.ETag = etag;
            tracked.Add(new Tracked { TableName = tableName, Entity = entity, State = State.Unchanged });
        }

        public void UpdateObject(ITableEntity entity)
        {
            tracked.First(t => t.Entity == entity).State = State.Modified;
        }

        public void DeleteObject(ITableEntity entity)
        {
            tracked.First(t => t.Entity == entity).State = State.Deleted;
        }

        public void SaveChangesWithRetries()
        {
            SaveChangesWithRetries(SaveChangesOptions.None);
        }

        // Batch sends every change as one batch, which the service takes for a single table and partition.
        public void SaveChangesWithRetries(SaveChangesOptions options)
        {
            var changes = tracked.Where(t => t.State != State.Unchanged).ToList();
            if ((options & SaveChangesOptions.Batch) != 0 && changes.Count > 0)
            {
                var batch = new TableBatchOperation();
                changes.ForEach(change => batch.Add(ToOperation(change, options)));
                client.GetTableReference(changes[0].TableName).ExecuteBatch(batch);
            }
            else
            {
                changes.ForEach(change => client.GetTableReference(change.TableName).Execute(ToOperation(change, options)));
            }
            tracked.RemoveAll(t => t.State == State.Deleted);
            tracked.ForEach(t => t.State = State.Unchanged);
        }

        private static TableOperation ToOperation(Tracked change, SaveChangesOptions options)
        {
            var entity = change.Entity;
            if (change.State == State.Added)
                return TableOperation.Insert(entity);
            if (change.State == State.Deleted)
                return TableOperation.Delete(entity);
            // An update replaces the whole entity with ReplaceOnUpdate, and merges its properties otherwise.
            bool replace = (options & SaveChangesOptions.ReplaceOnUpdate) != 0;
            if (entity.ETag == null)
                return replace ? TableOperation.InsertOrReplace(entity) : TableOperation.InsertOrMerge(entity);
            return replace ? TableOperation.Replace(entity) : TableOperation.Merge(entity);
        }
    }
}
