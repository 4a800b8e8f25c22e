/*
 * Runs the store's jobs end to end against the local API that GameServer starts. Each test calls
 * store methods and checks what they return, which files land in plugins or plugins.disabled, and
 * what persists in the data store. xUnit creates a new JobTests for each test, so the server field
 * gives every test a fresh folder, while the data file is shared.
 */
using ModuleShared;
using static StorePlugin.Tests.GameServer;

namespace StorePlugin.Tests
{
    public class JobTests
    {
        private readonly GameServer server = new();

        [Fact]
        public async Task Stores_OfferSpiget()
        {
            var store = await server.Store();
            Assert.Equal("SpiGet", store.Name);
            Assert.True(store.CanInstall && store.CanUninstall && store.CanUpdate && store.CanEnableDisable && !store.Unavailable);
        }

        [Fact]
        public async Task Categories_StartWithPopularAndInstalled_AndCarryIconHints()
        {
            var categories = (await (await server.Store()).GetCategories(null!)).ToList();
            // Expects the two virtual categories __POPULAR__ and __INSTALLED__ first, then the
            // data file's categories in this order. Each category carries an icon name, and the
            // last one has an empty name.
            Assert.Equal(new[] { "__POPULAR__", "__INSTALLED__", "4", "15", "26", "17" }, categories.Select(c => c.Id));
            Assert.Equal(new[] { "trophy", "hard_drive_2", "chat", "construction", "data_object", "" }, categories.Select(c => c.IconName));
        }

        [Fact]
        public async Task Browse_ListsCategory_AndPopularByDownloadsPaged()
        {
            var store = await server.Store();
            // With the default page and size, category 4 lists exactly these two entries.
            Assert.Equal(new[] { "1001", "1005" }, Ids(await store.GetEntriesForCategory(null!, "4")));

            // Popular is expected to be ordered by downloads. Page 1 with size 2 skips the first
            // two and gives the third and fourth, 1001 and 1004, while TotalCount still counts all
            // 6.
            var second = await store.GetEntriesForCategory(null!, "__POPULAR__", 1, 2);
            Assert.Equal((6, 1, 2), (second.TotalCount, second.Page, second.PageSize));
            Assert.Equal(new[] { "1001", "1004" }, Ids(second));
        }

        [Fact]
        public async Task Search_FindsNameInAnyCase_EmptyTermGivesEmptyPage()
        {
            var store = await server.Store();
            // An upper-case term must still match names in lower or mixed case.
            Assert.Equal(new[] { "1001", "1005" }, Ids(await store.Search(null!, "CHAT")));
            // A blank term is expected to give an empty result whose TotalCount and PageSize are
            // both 0, as PagedStoreRecords.Empty has.
            var empty = await store.Search(null!, " ");
            Assert.Equal((0, 0), (empty.TotalCount, empty.PageSize));
        }

        [Fact]
        public async Task Details_GiveDownloadAndIcon_UnknownIdGivesNull()
        {
            var store = await server.Store();
            var entry = await store.GetEntry("1005");
            // Entry 1005 is expected to use the API's download route with its version id, and to
            // have its icon as a data URL.
            Assert.EndsWith("/v2/resources/1005/download?version=9", entry.DownloadUrl);
            Assert.StartsWith("data:image/jpg;base64,", entry.IconUrl);
            // An unknown id gives null rather than an exception.
            Assert.Null(await store.GetEntry("42"));
        }

        [Fact]
        public async Task Install_PutsJarInPlugins_AndExtractsZip()
        {
            var store = await server.Store();
            // Covers both kinds of download: 1001 lands as a single jar named with its id, and
            // 1003's zip is extracted into two jars.
            Assert.Equal(TaskState.Completed, (await Ended(store.InstallEntry("1001"))).State);
            Assert.Equal(TaskState.Completed, (await Ended(store.InstallEntry("1003"))).State);
            Assert.True(server.Has("plugins", "ChatGuard.1001.jar") && server.Has("plugins", "PartyGames.jar") && server.Has("plugins", "PartyGamesAddon.jar"));
            Assert.Equal("1.4.0", (await store.GetEntry("1001")).InstalledVersion);

            // Reinstalling a disabled entry is expected to complete, keep one record per entry (so
            // no duplicate 1001 in the installed list), and leave no copy in plugins.disabled.
            await store.SetEntryDisabled("1001", true);
            Assert.Equal(TaskState.Completed, (await Ended(store.InstallEntry("1001"))).State);
            Assert.Equal(new[] { "1001", "1003" }, Ids(await store.GetInstalledEntries()));
            Assert.False(server.Has("plugins.disabled", "ChatGuard.1001.jar"));
        }

        [Fact]
        public async Task Updates_ListNewerVersion_AfterTheCachedEntryExpires_AndUpdateInstallsIt()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1006"));
            // Changes 1006's version in the shared data file by plain text replacement, so the
            // pattern must match the file's exact spacing.
            File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace("\"uuid\": \"3.0.0\"", "\"uuid\": \"3.1.0\""));

            // The same store object is still expected to report no update. Only the new store
            // built on the next line sees 3.1.0.
            Assert.Empty((await store.GetUpdates()).Records);

            store = await server.Store();
            Assert.Equal(new[] { "1006" }, Ids(await store.GetUpdates()));
            // After the update, the recorded version matches the store's version, so
            // UpdateAvailable turns false and the list empties.
            Assert.Equal(TaskState.Completed, (await Ended(store.UpdateEntry("1006"))).State);
            Assert.Equal("3.1.0", (await store.GetEntry("1006")).InstalledVersion);
            Assert.Empty((await store.GetUpdates()).Records);
        }

        [Fact]
        public async Task Installed_ListsInstalledByName_Paged()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1001"));
            await Ended(store.InstallEntry("1005"));
            // The installed category is expected to be sorted by name, which puts 1005 before
            // 1001.
            Assert.Equal(new[] { "1005", "1001" }, Ids(await store.GetEntriesForCategory(null!, "__INSTALLED__")));

            // Page 1 of size 1 holds the second of the two installed entries, with the total still
            // 2.
            var second = await store.GetInstalledEntries(1, 1);
            Assert.Equal(2, second.TotalCount);
            Assert.Equal(new[] { "1001" }, Ids(second));
        }

        [Fact]
        public async Task Uninstall_RemovesFilesAndRecord()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1001"));
            // A successful delete removes both the file and the data store record.
            Assert.True((await store.DeleteEntry("1001")).Status);
            Assert.False(server.Has("plugins", "ChatGuard.1001.jar"));
            Assert.Empty((await store.GetInstalledEntries()).Records);
        }

        [Fact]
        public async Task DisableAndEnable_MoveFilesAndBack()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1003"));
            // Disabling moves every installed file into plugins.disabled, and enabling moves all
            // of them back.
            await store.SetEntryDisabled("1003", true);
            Assert.True(server.Has("plugins.disabled", "PartyGamesAddon.jar") && !server.Has("plugins", "PartyGamesAddon.jar"));
            Assert.True((await store.GetEntry("1003")).Disabled);

            await store.SetEntryDisabled("1003", false);
            Assert.True(server.Has("plugins", "PartyGames.jar") && server.Has("plugins", "PartyGamesAddon.jar"));
        }

        [Fact]
        public async Task AutoUpdate_IsStoredAndShown()
        {
            var store = await server.Store();
            await Ended(store.InstallEntry("1001"));
            await store.SetEntryAutoUpdate("1001", true);
            // A new store reading the same datastore.db still shows the flag, so it must be
            // stored, not only kept in memory.
            Assert.True((await (await server.Store()).GetEntry("1001")).AutoUpdate);
        }
    }
}
