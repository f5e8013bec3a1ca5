using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;

namespace Tests
{
    // Starts Azurite's table service, the local stand-in for Azure Table storage, for the tests, and stops it after.
    public class Azurite : IDisposable
    {
        public readonly string LogPath = Path.GetTempFileName();
        private readonly Process process;

        public Azurite()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "package.json")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            process = Process.Start(new ProcessStartInfo(Path.Combine(root, "stubs", "node_modules", ".bin", "azurite-table"),
                "--inMemoryPersistence --disableTelemetry --debug " + LogPath) { UseShellExecute = false });
            for (var tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", 10002).Close(); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(LogPath);
        }
    }

    // One class, so that its tests, which share table Customer, run one at a time.
    public class ProgramTests : IClassFixture<Azurite>
    {
        private const string SmithQuery = "$filter=LastName%20eq%20%27Smith%27";
        private readonly Azurite azurite;
        private readonly CloudTable customerTable =
            CloudStorageAccount.DevelopmentStorageAccount.CreateCloudTableClient().GetTableReference("Customer");

        public ProgramTests(Azurite azurite)
        {
            this.azurite = azurite;
        }

        [Theory]
        [InlineData("StorageClientLibrary17", "Entity merged successfully")]
        [InlineData("StorageClientLibrary20", "Entity replaced successfully")]
        public void MainFillsQueriesAndDeletesTheTable(string program, string secondLine)
        {
            var logStart = new FileInfo(azurite.LogPath).Length;
            var run = Process.Start(new ProcessStartInfo("mono", program + ".exe")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            });
            run.StandardInput.Close();
            var output = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(60000));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "Table created successfully", secondLine, "Table deleted successfully", "Press any key to terminate" },
                output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.False(customerTable.Exists());
            // Azurite writes its log as it goes: the Smith query shows there within a few seconds.
            var requests = "";
            for (var tries = 0; tries < 50 && !requests.Contains(SmithQuery); tries++)
            {
                Thread.Sleep(100);
                using (var log = new FileStream(azurite.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    log.Seek(logStart, SeekOrigin.Begin);
                    requests = new StreamReader(log).ReadToEnd();
                }
            }
            Assert.Contains(SmithQuery, requests);
        }

        // Main does not start the other operations: they run here on the program's own client, each on a new customer.
        [Theory]
        [InlineData("StorageClientLibrary17")]
        [InlineData("StorageClientLibrary20")]
        public void OtherOperationsChangeTheTableAsNamed(string program)
        {
            var type = Type.GetType(program + ".Program, " + program, true);
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var account = type.GetField("storageAccount", flags).FieldType.GetMethod("Parse").Invoke(null, new object[] { "UseDevelopmentStorage=true" });
            type.GetField("connectionString", flags).SetValue(null, "UseDevelopmentStorage=true");
            type.GetField("cloudTableClient", flags).SetValue(null, account.GetType().GetMethod("CreateCloudTableClient").Invoke(account, null));
            Action<string> call = name => type.GetMethod(name, flags).Invoke(null, null);

            // Mono now and then aborts a request after Azurite has taken it, as a 204 reply closes the connection; the
            // client then sends it again, and a resent insert or delete fails. Only such a run is run once more.
            var retried = false;
            EventHandler<RequestEventArgs> onRetrying = (sender, e) => retried = true;
            OperationContext.GlobalRetrying += onRetrying;
            try
            {
                RunOtherOperations(call);
            }
            catch (TargetInvocationException) when (retried)
            {
                RunOtherOperations(call);
            }
            finally
            {
                OperationContext.GlobalRetrying -= onRetrying;
            }
        }

        private void RunOtherOperations(Action<string> call)
        {
            call("CreateTable");
            try
            {
                foreach (var operation in new[] { "DeleteEntity", "ReplaceEntity", "MergeEntity", "InsertOrReplaceEntity", "InsertOrMergeEntity", "FetchSingleEntity" })
                    call(operation);
                var rows = customerTable.ExecuteQuery(new TableQuery()).ToList();
                // The deleted customer is gone; only the replace drops LastOrderDate, while the merge keeps it.
                Assert.Equal(5, rows.Count);
                Assert.Single(rows, row => !row.Properties.ContainsKey("LastOrderDate"));
            }
            finally
            {
                call("DeleteTable");
            }
        }
    }
}
