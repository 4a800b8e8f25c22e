/*
 * Checks the store's rules at the edges: the order in which an entry picks its download URL, and
 * the failures that unknown or uninstalled entries give. It also checks that a failed download
 * records nothing and that uninstalling a disabled plugin cleans plugins.disabled.
 */
using ModuleShared;
using StorePlugin.Stores;
using static StorePlugin.Tests.GameServer;

namespace StorePlugin.Tests
{
    public class RuleTests
    {
        private readonly GameServer server = new();

        [Fact]
        public async Task DownloadUrl_PrefersExternal_ThenFileUrl_ThenApi()
        {
            // Called only so that the API is started and its URL published; the returned store is
            // not used.
            await server.Store();
            SpigetEntry Entry(string url, string externalUrl) =>
                new(new SpigetResource { Id = 7, Version = new() { Id = 3 }, File = new() { Url = url, ExternalUrl = externalUrl } });

            // The external URL wins when set. Otherwise the file URL is appended to
            // ResourceBaseURI. When both are empty, the API route is built from the resource id 7
            // and version id 3.
            Assert.Equal("http://example.invalid/a.jar", Entry("files/a.jar", "http://example.invalid/a.jar").DownloadUrl);
            Assert.Equal(SpigetStore.ResourceBaseURI + "files/a.jar", Entry("files/a.jar", "").DownloadUrl);
            Assert.Equal(SpigetStore.ServerBaseURI + "resources/7/download?version=3", Entry("", "").DownloadUrl);
        }

        [Fact]
        public async Task UnknownId_InstallFails()
        {
            var store = await server.Store();
            var task = await Ended(store.InstallEntry("42"));
            // The exact failure message is part of the rule.
            Assert.Equal((TaskState.Failed, "No such entry with id 42"), (task.State, task.Message));
        }

        [Fact]
        public async Task NotInstalled_UninstallUpdateDisableAutoUpdateFail()
        {
            var store = await server.Store();
            Assert.False((await store.DeleteEntry("1001")).Status);
            Assert.Equal(TaskState.Failed, (await Ended(store.UpdateEntry("1001"))).State);
            // The cast assumes the plain Task is really a Task<ActionResult>; if it were not, the
            // cast would throw InvalidCastException.
            Assert.False((await (Task<ActionResult>)store.SetEntryDisabled("1001", true)).Status);
            Assert.False((await (Task<ActionResult>)store.SetEntryAutoUpdate("1001", true)).Status);
        }

        [Fact]
        public async Task FailedDownload_EndsTaskFailed_AndRecordsNothing()
        {
            var store = await server.Store();
            var task = await Ended(store.InstallEntry("1004"));
            // The download failure message is nested inside the install failure message.
            Assert.Equal((TaskState.Failed, "Failed to install MapLink: Failed to download MapLink"), (task.State, task.Message));
            // The entry itself is still found, but it is not marked installed.
            Assert.False((await store.GetEntry("1004")).IsInstalled);
        }

        [Fact]
        public async Task Uninstall_OfDisabledPlugin_RemovesItsFilesFromDisabledFolder()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1003"));
            await store.SetEntryDisabled("1003", true);
            Assert.True((await store.DeleteEntry("1003")).Status);
            // Uninstalling a disabled plugin must remove both jars from plugins.disabled, not only
            // look in plugins.
            Assert.False(server.Has("plugins.disabled", "PartyGames.jar") || server.Has("plugins.disabled", "PartyGamesAddon.jar"));
        }
    }
}
