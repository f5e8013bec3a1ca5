/*
 * Defines the stored shape of a customer row: every instance shares one partition, and each new
 * instance gets a fresh random row key.
 */
using System;
using Microsoft.WindowsAzure.StorageClient;

namespace StorageClientLibrary17
{
    // Create an Entity for Customers
    public class CustomerEntity : TableServiceEntity
    {
        public CustomerEntity()
        {
            PartitionKey = "Customer";
            RowKey = Guid.NewGuid().ToString();
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? LastOrderDate { get; set; }  //May be NULL
    }
}
