// Stand-in for Storage Client Library 1.7's TableServiceEntity: a WindowsAzure.Storage 9.3.3 TableEntity,
// which holds PartitionKey, RowKey, Timestamp and ETag and reads and writes the public properties.
using Microsoft.WindowsAzure.Storage.Table;

namespace Microsoft.WindowsAzure.StorageClient
{
    public abstract class TableServiceEntity : TableEntity
    {
    }
}
