// Stand-in for Storage Client Library 1.7's CloudStorageAccount: parses the account's connection
// string and hands the work on to WindowsAzure.Storage 9.3.3.
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private readonly Storage.CloudStorageAccount account;

        private CloudStorageAccount(Storage.CloudStorageAccount account)
        {
            this.account = account;
        }

        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(Storage.CloudStorageAccount.Parse(connectionString));
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(account.CreateCloudTableClient());
        }
    }
}
