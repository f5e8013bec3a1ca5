// Stand-in for Storage Client Library 1.7's CloudTableClient, on WindowsAzure.Storage 9.3.3.
namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudTableClient
    {
        private readonly Storage.Table.CloudTableClient client;

        internal CloudTableClient(Storage.Table.CloudTableClient client)
        {
            this.client = client;
        }

        public bool CreateTableIfNotExist(string tableName)
        {
            return client.GetTableReference(tableName).CreateIfNotExists();
        }

        public bool DeleteTableIfExist(string tableName)
        {
            return client.GetTableReference(tableName).DeleteIfExists();
        }

        /// <summary>
        /// Unlike the library's, this context is no DataServiceContext; it only tracks entities for
        /// save.
        /// </summary>
        public TableServiceContext GetDataServiceContext()
        {
            return new TableServiceContext(client);
        }
    }
}
