/*
 * Each GameServer gets its own temporary server folder, while the API process and its data file
 * are shared by the whole test run. Store builds a new PluginMain on every call. Two calls
 * therefore share the folder and the datastore.db file but return different store objects, which
 * tests use to get a store that has not seen earlier data.
 */
using ModuleShared;
using StorePlugin;

namespace StorePlugin.Tests
{
    // A temporary game server folder with its data store, and the SpiGet API stand-in started once on a free port.
    internal sealed class GameServer
    {
        public static readonly string DataFile = Path.Combine(Path.GetTempPath(), $"spiget-data-{Guid.NewGuid()}.json");
        /// <summary>
        /// Lazy runs this once for all tests. The data file is copied so that tests can edit it.
        /// Port 0 lets the OS pick a free port, and the URL is published in SPIGET_API_URL, which
        /// Store awaits before it builds anything.
        /// </summary>
        private static readonly Lazy<Task> Api = new(async () =>
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), DataFile);
            var app = SpigetApi.Create(new[] { "--urls", "http://127.0.0.1:0", "--DataFile", DataFile });
            await app.StartAsync();
            Environment.SetEnvironmentVariable("SPIGET_API_URL", app.Urls.First() + "/v2/");
        });

        public string Dir { get; } = Directory.CreateTempSubdirectory("spiget-server-").FullName;

        public async Task<StoreBase> Store()
        {
            await Api.Value;
            Directory.CreateDirectory(Path.Combine(Dir, "plugins"));
            var main = new PluginMain(new ApplicationWrapper(Dir), new RunningTasksManager(), new SqliteDataStoreProvider(Path.Combine(Dir, "datastore.db")));
            return main.Stores.Single();
        }

        public bool Has(string folder, string file) => File.Exists(Path.Combine(Dir, folder, file));

        /// <summary>
        /// Waits for the task to start and then for its Completion, so State and Message are final
        /// when the test reads them.
        /// </summary>
        public static async Task<RunningTask> Ended(Task<RunningTask> start)
        {
            var task = await start;
            await task.Completion;
            return task;
        }

        public static string[] Ids(PagedStoreRecords records) => records.Records.Select(e => e.Id).ToArray();
    }
}
