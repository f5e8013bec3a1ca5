/*
 * Demonstrates Azure Table storage operations on a "Customer" table through the
 * WindowsAzure.Storage client. Main parses the configured connection string into the shared static
 * account and table client, which every helper reads, so these must be set first. It then creates
 * the table and runs FetchEntities, which batch-inserts four customers and queries the Smith rows.
 * Finally it deletes the table. Each remaining helper shows one operation; those that begin with
 * CreateEntity insert a row first and then act on that same object, which carries the ETag the
 * insert left on it.
 */
using System;
using System.Configuration;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace StorageClientLibrary20
{
    class Program
    {
        // The storage account's connection string, from App.config
        static string connectionString = ConfigurationManager.AppSettings["StorageConnectionString"];
        /// <summary>
        /// One name shared by every helper, so all operations reach the same table.
        /// </summary>
        static string tableName = "Customer";
        static CloudStorageAccount storageAccount;
        /// <summary>
        /// Assigned once in Main; every helper reads cloudTableClient, so calling a helper before
        /// Main sets it would dereference null.
        /// </summary>
        static CloudTableClient cloudTableClient;

        static void Main(string[] args)
        {
            // The connection string names the account and its endpoints.
            storageAccount = CloudStorageAccount.Parse(connectionString);
            cloudTableClient = storageAccount.CreateCloudTableClient();

            // The table must exist before FetchEntities writes to it; CreateIfNotExists makes a
            // rerun against an existing table harmless.
            CreateTable();
            Console.WriteLine("Table created successfully");

            FetchEntities();
            Console.WriteLine("Entity replaced successfully");

            // Dropping the table discards every row inserted during the run.
            DeleteTable();
            Console.WriteLine("Table deleted successfully");

            Console.WriteLine("Press any key to terminate");
            Console.ReadLine();
        }

        static void CreateTable()
        {
            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // the table will not be created if it already exists
            customerTable.CreateIfNotExists();
        }

        static void DeleteTable()
        {
            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // the table will be deleted if it exists
            customerTable.DeleteIfExists();
        }

        /// <summary>
        /// Inserts a fixed John Smith row dated ten days before today's UTC date, so a run on the
        /// 20th stores midnight UTC on the 10th, and returns that same object so callers can act on
        /// the stored row.
        /// </summary>
        static CustomerEntity CreateEntity()
        {
            var customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10),
            };

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create the TableOperation that inserts the customer entity.
            TableOperation insertOperation = TableOperation.Insert(customer);

            // Execute the insert operation.
            customerTable.Execute(insertOperation);

            // After Execute the library has stored the service's ETag on this object; Delete,
            // Replace and Merge send that ETag, so they succeed only while the row is unchanged
            // since this insert.
            return customer;
        }

        static void DeleteEntity()
        {
            var customer = CreateEntity();

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Delete needs the keys and the ETag, and the object returned by CreateEntity already
            // carries both.
            TableOperation deleteOperation = TableOperation.Delete(customer);
            customerTable.Execute(deleteOperation);
        }

        static void ReplaceEntity()
        {
            var customer = CreateEntity();
            // Null properties are not written, and Replace overwrites the whole stored row, so the
            // stored row ends up without LastOrderDate.
            customer.LastOrderDate = null;

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create the Replace TableOperation.
            TableOperation replaceOperation = TableOperation.Replace(customer);

            // Execute the operation.
            customerTable.Execute(replaceOperation);
        }

        /// <summary>
        /// Sends the just-inserted row back with LastOrderDate moved from ten days ago to now,
        /// checked against the ETag from the insert.
        /// </summary>
        static void MergeEntity()
        {
            var customer = CreateEntity();

            // Assign a non-null value to the LastOrderDate property.
            // If the entity record in the storage had other properties, they will not be overwritten.
            customer.LastOrderDate = DateTime.UtcNow;

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create the Merge TableOperation.
            TableOperation mergeOperation = TableOperation.Merge(customer);

            // Execute the operation.
            customerTable.Execute(mergeOperation);
        }

        /// <summary>
        /// There is no prior insert here, and the constructor's fresh GUID row key matches no
        /// existing row, so a new row is written; a matching row would be replaced whole, with no
        /// ETag check.
        /// </summary>
        static void InsertOrReplaceEntity()
        {
            var customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10),
            };

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create the InsertOrReplace TableOperation.
            TableOperation insertOrReplaceOperation = TableOperation.InsertOrReplace(customer);

            // Execute the operation.
            customerTable.Execute(insertOrReplaceOperation);
        }

        /// <summary>
        /// Behaves like InsertOrReplaceEntity, except that a matching row would keep any properties
        /// this object lacks.
        /// </summary>
        static void InsertOrMergeEntity()
        {
            var customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10),
            };

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create the InsertOrMerge TableOperation.
            TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(customer);

            // Execute the operation.
            customerTable.Execute(insertOrMergeOperation);
        }

        /// <summary>
        /// A batch is sent as one atomic request and all its entities must share a partition key;
        /// the constructor gives all four the "Customer" partition, and their GUID row keys keep
        /// them distinct.
        /// </summary>
        static void InsertEntityBatchOperation()
        {
            var customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10),
            };

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);
            TableBatchOperation batchOperation = new TableBatchOperation();

            batchOperation.Insert(customer);

            // Reusing the variable is fine because the batch already holds a reference to the
            // previous entity.
            customer = new CustomerEntity()
            {
                FirstName = "Jane",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-5),
            };

            batchOperation.Insert(customer);

            customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Doe",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-7),
            };

            batchOperation.Insert(customer);

            customer = new CustomerEntity()
            {
                FirstName = "Jane",
                LastName = "Doe",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-3),
            };

            batchOperation.Insert(customer);

            // If any insert fails, none of the four rows are written.
            customerTable.ExecuteBatch(batchOperation);
        }

        /// <summary>
        /// Inserts a row and reads it back by its full key, a point lookup rather than a query.
        /// </summary>
        static void FetchSingleEntity()
        {
            var customer = CreateEntity();
            var partitionKey = customer.PartitionKey;
            var rowKey = customer.RowKey;

            CloudTable customerTable = cloudTableClient.GetTableReference(tableName);

            // Create a retrieve operation that takes a customer entity.
            TableOperation retrieveOperation = TableOperation.Retrieve<CustomerEntity>(partitionKey, rowKey);

            // Execute the retrieve operation.
            TableResult retrievedResult = customerTable.Execute(retrieveOperation);

            // Result is null when no row has that key, and the as cast also yields null for any
            // other type.
            var retrievedCustomer = retrievedResult.Result as CustomerEntity;
        }

        static void FetchEntities()
        {
            InsertEntityBatchOperation(); // let's insert a few entities to work with
            // Builds a separate account and client from the same connection string instead of the
            // static ones; both reach the same table.
            var storageAccount = CloudStorageAccount.Parse(connectionString);
            var customerTableClient = storageAccount.CreateCloudTableClient();
            var customerTable = customerTableClient.GetTableReference(tableName);

            // The filter is on LastName, not PartitionKey, so the service scans rows to find
            // matches; of the four rows just batched, John Smith and Jane Smith match, along with
            // any Smith rows already in the table.
            TableQuery<CustomerEntity> partitionScanQuery = new TableQuery<CustomerEntity>()
                .Where(TableQuery.GenerateFilterCondition("LastName", QueryComparisons.Equal, "Smith"));

            // The query is lazy; ToList sends the request and gathers every matching Smith row.
            var entities = customerTable.ExecuteQuery(partitionScanQuery).ToList();
        }
    }
}
