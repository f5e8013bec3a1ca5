/*
 * Describes one customer row for Azure Table storage: every new instance goes in the fixed
 * "Customer" partition with a fresh random GUID as its row key.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace StorageClientLibrary20
{
   public class CustomerEntity:TableEntity
    {
        public CustomerEntity ()
            {
            PartitionKey = "Customer";
            RowKey = Guid.NewGuid().ToString();
        }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? LastOrderDate { get; set; }
    }
}
