/*
 * A console program that works with a customer table in storage through the table client. Main
 * parses the configured connection string into the static account and client, then creates the
 * table, inserts and queries rows, and deletes the table, in that order. The other methods each
 * show one write mode on a fresh entity: insert, delete, replace, merge, upsert or batch insert.
 * Each of these methods opens its own context, so no change tracking carries over between calls.
 */
using System;
using System.Configuration;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure;
using System.Data.Services.Client;
using System.Linq;

namespace StorageClientLibrary17
{
    class Program
    {
        // The storage account's connection string, from App.config
        static string connectionString = ConfigurationManager.AppSettings["StorageConnectionString"];

        /// <summary>
        /// These are set only in Main, so any method that reads cloudTableClient needs Main to have
        /// assigned it first.
        /// </summary>
        private static CloudStorageAccount storageAccount;
        private static CloudTableClient cloudTableClient;
        /// <summary>
        /// This serves both as the table to create and delete and as the entity set name that
        /// AddObject, AttachTo and CreateQuery address.
        /// </summary>
        private static string tableName = "Customer";

        static void Main(string[] args)
        {
            // The connection string names the account and its endpoints.
            storageAccount = CloudStorageAccount.Parse(connectionString);
            cloudTableClient = storageAccount.CreateCloudTableClient();
            // The table must exist before FetchEntities inserts into it, and deleting it last also
            // removes every row the run added.
            CreateTable();
            System.Console.WriteLine("Table created successfully");
            FetchEntities();
            System.Console.WriteLine("Entity merged successfully");
            DeleteTable();
            System.Console.WriteLine("Table deleted successfully");
            System.Console.WriteLine("Press any key to terminate");
            System.Console.ReadLine();
        }

        private static void CreateTable()
        {
            cloudTableClient.CreateTableIfNotExist(tableName);
        }

        private static void DeleteTable()
        {
            cloudTableClient.DeleteTableIfExist(tableName);
        }

        private static CustomerEntity CreateEntity()
        {
            // LastOrderDate is midnight UTC ten days back; if today in UTC is the 20th, it becomes
            // the 10th at 00:00.
            var customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10)
            };

            // Insert into table
            var context = cloudTableClient.GetDataServiceContext();
            context.AddObject(tableName, customer);
            context.SaveChangesWithRetries();
            // Callers get the saved entity back so they can reuse its keys with another context.
            return customer;
        }

        // The code below demonstrates how to implement common table operations like,
        //delete, replace, merge, insert_or_replace, insert_or_merge

        private static void DeleteEntity()
        {
            var customer = CreateEntity();

            // Delete from table
            var context = cloudTableClient.GetDataServiceContext();

            // A fresh context does not track the entity, so it is attached first; the ETag "*"
            // matches any stored version, so the delete is sent without a concurrency check.
            context.AttachTo(tableName, customer, "*"); // "*" represents any entity
            context.DeleteObject(customer);
            context.SaveChangesWithRetries();
        }

        private static void ReplaceEntity()
        {
            // Create an entity and insert into table
            CustomerEntity customer = CreateEntity();

            customer.LastOrderDate = null;

            // Replace the entity
            var context = cloudTableClient.GetDataServiceContext();
            context.AttachTo(tableName, customer, "*");
            context.UpdateObject(customer);
            // ReplaceOnUpdate replaces the whole stored entity with the sent properties instead of
            // merging them into it.
            context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
        }

        private static void MergeEntity()
        {
            // Create an entity
            CustomerEntity customer = CreateEntity();

            customer.LastOrderDate = null;

            // Merge the entity, only LastOrderDate will be changed in table.
            var context = cloudTableClient.GetDataServiceContext();
            context.AttachTo(tableName, customer, "*");
            context.UpdateObject(customer);
            // Default options send the update as a merge, which keeps any stored properties that
            // are not sent.
            context.SaveChangesWithRetries();
        }

        private static void InsertOrReplaceEntity()
        {
            // Create an entity
            CustomerEntity customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10)
            };

            // Insert or Replace
            var context = cloudTableClient.GetDataServiceContext();
            // Attaching with a null ETag and then calling UpdateObject sends an upsert, so no
            // insert is needed beforehand; ReplaceOnUpdate makes it insert-or-replace.
            context.AttachTo(tableName, customer, null);
            context.UpdateObject(customer);
            context.SaveChangesWithRetries(SaveChangesOptions.ReplaceOnUpdate);
        }

        private static void InsertOrMergeEntity()
        {
            // Create an entity
            CustomerEntity customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10)
            };

            // Insert or Merge
            var context = cloudTableClient.GetDataServiceContext();
            context.AttachTo(tableName, customer, null);
            context.UpdateObject(customer);
            // With default options the same upsert becomes insert-or-merge.
            context.SaveChangesWithRetries();
        }

        /// <summary>
        ///  This example shows how to perform several inserts in the same batch.
        /// </summary> 
        private static void InsertEntityBatchOperation()
        {
            // Create an entity
            CustomerEntity customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-10)
            };

            // Insert entity into table
            var context = cloudTableClient.GetDataServiceContext();
            // AddObject only queues the insert; nothing reaches the service until SaveChanges.
            context.AddObject(tableName, customer);

            //Create another entity and add it to the batch
            customer = new CustomerEntity()
            {
                FirstName = "Jane",
                LastName = "Smith",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-5)
            };
            context.AddObject(tableName, customer);

            //Create a Person
            customer = new CustomerEntity()
            {
                FirstName = "John",
                LastName = "Doe",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-7)
            };
            context.AddObject(tableName, customer);

            //Create another person
            customer = new CustomerEntity()
            {
                FirstName = "Jane",
                LastName = "Doe",
                LastOrderDate = DateTime.UtcNow.Date.AddDays(-3)
            };
            // The Batch option sends all four queued inserts as one transaction. The service
            // accepts this because every CustomerEntity has PartitionKey "Customer", and either
            // all four rows are stored or none.
            context.AddObject(tableName, customer);

            // Save changes
            context.SaveChangesWithRetries(SaveChangesOptions.Batch);
        }

        private static void FetchSingleEntity()
        {
            // Retrieve a single entity.
            var customer = CreateEntity();

            // The keys are copied into locals before the query is built from them; matching both
            // keys addresses at most one entity.
            var partitionKey = customer.PartitionKey;
            var rowKey = customer.RowKey;

            // The connection string is parsed again here into locals, which hide the static fields
            // within this method.
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);
            CloudTableClient cloudTableClient = storageAccount.CreateCloudTableClient();
            TableServiceContext context = cloudTableClient.GetDataServiceContext();
            var queryResult = (from entity in context.CreateQuery<CustomerEntity>(tableName)
                              where entity.PartitionKey == partitionKey && entity.RowKey == rowKey
                              select entity).FirstOrDefault();
        }

        private static void FetchEntities()
        {
            // The batch adds four rows, two of them with LastName "Smith".
            InsertEntityBatchOperation();

            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);
            CloudTableClient cloudTableClient = storageAccount.CreateCloudTableClient();

            TableServiceContext context = cloudTableClient.GetDataServiceContext();
            // LastName is not a key, so the service finds matches by scanning rows rather than by
            // a key lookup.
            var queryResult = from entity in context.CreateQuery<CustomerEntity>(tableName)
                              where entity.LastName == "Smith"
                              select entity;

            // The query is deferred, and ToList is what sends it and reads back the results.
            var items = queryResult.ToList<CustomerEntity>();
        }

    }
}
