/*
 * Connects the plugin store to the SpiGet API for Bukkit-style server plugins. The JSON models
 * mirror the API's resource records, SpigetEntry adapts one resource to the store's entry
 * interface, and SpigetStore browses, searches, installs, updates, disables and removes plugins.
 * Listing and lookup calls fetch JSON over HTTP, wrap each resource in a SpigetEntry and overlay
 * local install state from InstalledItem records in the datastore. Installing downloads to a temp
 * file and removes any earlier install. It then places a .jar or an extracted .zip under the
 * plugins folder and records the file names, so that deletion and disabling can find those files
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLiteNetExtensions.Attributes;

namespace StorePlugin.Stores
{
    /// <summary>
    /// Shape of one resource as the API returns it. String, array and object members start
    /// non-null, so SpigetEntry's mappings can read them when the JSON omits a key. Rating has no
    /// default and stays null when absent.
    /// </summary>
    public class SpigetResource
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("tag")] public string Tag { get; set; } = string.Empty;
        [JsonProperty("contributors")] public string Contributors { get; set; } = string.Empty;
        [JsonProperty("file")] public SpigetFile File { get; set; } = new SpigetFile();
        [JsonProperty("testedVersions")] public string[] TestedVersions { get; set; } = System.Array.Empty<string>();
        [JsonProperty("links")] public Dictionary<string, string> Links { get; set; } = new Dictionary<string, string>();
        [JsonProperty("icon")] public SpigetIcon Icon { get; set; } = new SpigetIcon();
        [JsonProperty("currency")] public string Currency { get; set; } = string.Empty;
        [JsonProperty("author")] public IdEntry Author { get; set; } = new IdEntry();
        [JsonProperty("category")] public IdEntry Category { get; set; } = new IdEntry();
        [JsonProperty("version")] public SpigetVersion Version { get; set; } = new SpigetVersion();
        [JsonProperty("reviews")] public IdEntry[] Reviews { get; set; } = System.Array.Empty<IdEntry>();
        [JsonProperty("versions")] public IdEntry[] Versions { get; set; } = System.Array.Empty<IdEntry>();
        [JsonProperty("updates")] public IdEntry[] Updates { get; set; } = System.Array.Empty<IdEntry>();
        [JsonProperty("description")] public string Description { get; set; } = string.Empty;
        [JsonProperty("documentation")] public string Documentation { get; set; } = string.Empty;
        [JsonProperty("sourceCodeLink")] public string SourceCodeLink { get; set; } = string.Empty;
        [JsonProperty("donationLink")] public string DonationLink { get; set; } = string.Empty;

        [JsonProperty("likes")] public int Likes { get; set; }
        [JsonProperty("rating")] public Rating Rating { get; set; }
        [JsonProperty("releaseDate")] public int ReleaseDate { get; set; }
        [JsonProperty("updateDate")] public int UpdateDate { get; set; }
        [JsonProperty("downloads")] public int Downloads { get; set; }
        [JsonProperty("external")] public bool External { get; set; }
        [JsonProperty("premium")] public bool Premium { get; set; }
        [JsonProperty("price")] public int Price { get; set; }

        public override string ToString() => $"{Name} ({Id})";
    }

    /// <summary>
    /// Download descriptor. The installer uses Type directly as a file extension unless it equals
    /// "external". Size is read together with SizeUnit to compute SizeKB.
    /// </summary>
    public class SpigetFile
    {
        [JsonProperty("size")] public decimal Size { get; set; }
        [JsonProperty("type")] public string Type { get; set; } = string.Empty;
        [JsonProperty("sizeUnit")] public string SizeUnit { get; set; } = string.Empty;
        [JsonProperty("url")] public string Url { get; set; } = string.Empty;
        [JsonProperty("externalUrl")] public string ExternalUrl { get; set; } = string.Empty;
    }

    public class Rating
    {
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("average")] public decimal Average { get; set; }
    }

    public class SpigetIcon
    {
        [JsonProperty("url")] public string Url { get; set; } = string.Empty;
        [JsonProperty("data")] public string Data { get; set; } = string.Empty;
    }

    public class IdEntry
    {
        [JsonProperty("id")] public int Id { get; set; }
    }

    public class SpigetVersion
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("uuid")] public string UUID { get; set; } = string.Empty;
    }

    /// <summary>
    /// IconName is ignored by the JSON serializer, so it is empty after deserialization and is only
    /// ever filled from the store's icon hint table.
    /// </summary>
    public class SpigetCategory : IStoreCategory
    {
        [JsonProperty("id")] public string Id { get; set; } = string.Empty;
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("description")] public string Description { get; set; } = string.Empty;
        [JsonIgnore] public string IconName { get; set; } = string.Empty;
    }

    /// <summary>
    /// View of one SpigetResource for the store UI. Most values are computed from the wrapped
    /// resource on every read. The install-related properties are settable and are overwritten by
    /// SpigetStore.PopulateInstallInfo from the datastore.
    /// </summary>
    internal class SpigetEntry : IStoreEntry
    {
        /// <summary>
        /// Kept internal so that the installer can reach File.Type, which the entry interface does
        /// not expose.
        /// </summary>
        [JsonIgnore]
        internal readonly SpigetResource res;
        public SpigetEntry(SpigetResource spigetResource)
        {
            res = spigetResource;

            Dependencies = System.Array.Empty<string>();
            Provides = System.Array.Empty<string>();
            SourceUrl = "";
            ScreenshotUrls = System.Array.Empty<string>();
            InstalledVersion = "";
        }
        public string Id => res.Id.ToString();
        /// <summary>
        /// The slug reuses the numeric id because every API path built in this store addresses
        /// resources by id.
        /// </summary>
        public string Slug => res.Id.ToString();
        public string Name => res.Name;
        /// <summary>
        /// Maps to the short Tag line rather than to the resource's full Description field.
        /// </summary>
        public string Description => res.Tag;
        public string Version => res.Version.UUID;
        public string AuthorName => "";
        public string AuthorId => res.Author.Id.ToString();
        public string[] Tags => new string[] { res.Tag };
        public string[] Categories => new string[] { res.Category.Id.ToString() };
        public string[] Dependencies { get; }
        public string[] Provides { get; }
        public int DownloadCount => res.Downloads;
        /// <summary>
        /// Precedence is: a non-blank external URL as is, then the file URL appended to
        /// ResourceBaseURI, then the API download endpoint. For example, with no file URLs, id 123
        /// and version id 456, the result is ServerBaseURI + "resources/123/download?version=456".
        /// </summary>
        public string DownloadUrl => !string.IsNullOrWhiteSpace(res.File?.ExternalUrl) ? res.File.ExternalUrl : (string.IsNullOrWhiteSpace(res.File?.Url) ? $"{SpigetStore.ServerBaseURI}resources/{Id}/download?version={res.Version.Id}" : SpigetStore.ResourceBaseURI + res.File.Url);
        public string SourceUrl { get; set; }
        /// <summary>
        /// Inline base64 icon data wins and is returned as a JPEG data URI. Otherwise a relative
        /// icon URL is prefixed with ResourceBaseURI. With neither, the result is an empty string.
        /// </summary>
        public string IconUrl => string.IsNullOrWhiteSpace(res.Icon.Data) ? (string.IsNullOrWhiteSpace(res.Icon.Url) ? string.Empty : SpigetStore.ResourceBaseURI + res.Icon.Url) : ("data:image/jpg;base64," + res.Icon.Data);
        public string DiscussionUrl => "https://www.spigotmc.org/resources/" + Id;
        public string[] ScreenshotUrls { get; set; } = System.Array.Empty<string>();
        public int? RatingStars { get; set; } = null;
        /// <summary>
        /// The like count fills the rating count, while RatingStars stays null because no star
        /// value is mapped.
        /// </summary>
        public int? RatingCount => res.Likes;
        /// <summary>
        /// Only the unit "MB" is converted; any other unit value is taken as already being in KB.
        /// For example, 1.5 MB gives 1536, and 10.2 KB rounds up to 11.
        /// </summary>
        public int SizeKB => (int)Math.Ceiling(res.File.SizeUnit == "MB" ? res.File.Size * 1024 : res.File.Size);
        public bool IsInstalled { get; set; }
        public string InstalledVersion { get; set; } = string.Empty;
        public DateTime? InstalledDate { get; set; } = null;
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }

        public override string ToString() =>
            Name + " (" + Id + ")";

        public static SpigetEntry From(SpigetResource res) => new(res);
    }

    /// <summary>
    /// Store implementation backed by the SpiGet HTTP API. Installed plugins are tracked as
    /// InstalledItem rows tagged with this class's name, so several stores can share one datastore
    /// table.
    /// </summary>
    internal class SpigetStore : StoreBase
    {
        public override string Name => "SpiGet";

        public override string Description => "For Bukkit/Spigot/Paper/similar plugins. Powered by the SpiGet API which scrapes the Spigot forums for plugins.";
        public override string LogoUrl => "https://spiget.org/img/logo-text-x256.png";

        public override bool CanInstall => true;

        public override bool CanUninstall => true;

        public override bool CanUpdate => true;

        public override bool CanEnableDisable => true;

        public override bool Unavailable => false;

        public override string BrandColor1 => "#FEA501";
        public override string BrandColor2 => "#000";
        public override string BrandColor3 => "#fff";

        /// <summary>
        /// Can be overridden through the SPIGET_API_URL environment variable. The value must end
        /// with a slash, because every request path is appended to it directly.
        /// </summary>
        public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("SPIGET_API_URL") ?? "https://api.spiget.org/v2/";
        public static readonly string ResourceBaseURI = "https://spigotmc.org/";

        /// <summary>
        /// Entries looked up by id are kept for 15 minutes. Install state is reapplied on each hit,
        /// so only the remote data can be stale.
        /// </summary>
        private readonly InMemoryCache<string, SpigetEntry> EntryCache = new InMemoryCache<string, SpigetEntry>(new TimeSpan(hours: 0, minutes: 15, seconds: 0));

        /// <summary>
        /// Synthetic category ids that GetCategories adds and GetEntriesForCategory recognises
        /// before any API call.
        /// </summary>
        private const string PopularMetaCategory = "__POPULAR__";
        private const string InstalledMetaCategory = "__INSTALLED__";

        /// <summary>
        /// Both folders are resolved under App.BaseDirectory. Disabling moves a plugin's recorded
        /// files from the first folder to the second.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";

        /// <summary>
        /// Keyed by the exact category name from the API. Names not listed here leave the category
        /// without an icon.
        /// </summary>
        private readonly Dictionary<string, string> CategoryIconHints = new()
        {
            { "Bungee - Spigot", "lan" },
            { "Bungee - Proxy", "lan" },
            { "Spigot", "faucet" },
            { "Transportation", "commute" },
            { "Chat", "chat" },
            { "Tools and Utilities", "construction" },
            { "Misc", "apps" },
            { "Libraries / APIs", "data_object" },
        };

        private readonly IDataStoreProvider datastore;

        public SpigetStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks)
        {
            this.datastore = datastore;
        }

        /// <summary>
        /// Removes the recorded files from whichever folder matches the item's Disabled flag, then
        /// deletes the record. The first rejected or failing file stops the loop with a failure.
        /// Files deleted before that point stay deleted, and the record is kept.
        /// </summary>
        public override Task<ActionResult> DeleteEntry(string id)
        {
            var inst = FindInstalledItem(id);

            if (inst is null)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            foreach (var file in inst.EntryInstalledFiles ?? new())
            {
                var pluginsDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, inst.Disabled ? DisabledPluginsDir : PluginsDir));
                var filePath = Path.GetFullPath(Path.Combine(pluginsDir, file));
                // Stored file names are joined to the folder and normalised. Any name that
                // resolves outside the folder, such as one containing "..", is refused rather than
                // deleted.
                if (!filePath.StartsWith(pluginsDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return Task.FromResult(ActionResult.FailureReason($"File {file} is not in the plugins directory."));
                // Files that are already gone are skipped, so a partly removed install can still
                // be cleaned up.
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        return Task.FromResult(ActionResult.FailureReason($"Failed to delete file {file}: {ex.Message}"));
                    }
                }
            }

            // The record goes only after every file has been handled, so it still lists the files
            // whenever a failure returned early.
            datastore.Delete(inst);

            return Task.FromResult(ActionResult.Success);
        }

        /// <summary>
        /// The paging arguments are not used; the whole category list comes from one request. A
        /// failed request or a null body yields an empty list rather than an exception.
        /// </summary>
        public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
        {
            var req = await HttpClient.GetAsync(ServerBaseURI + "categories");
            if (!req.IsSuccessStatusCode)
                return System.Array.Empty<IStoreCategory>();
            var json = await req.Content.ReadAsStringAsync();
            var categories = JsonConvert.DeserializeObject<IEnumerable<SpigetCategory>>(json);

            if (categories is null)
                return System.Array.Empty<IStoreCategory>();

            // Every deserialized category reaches this lookup because IconName is never filled
            // from JSON.
            foreach (var nullIcon in categories.Where(c => string.IsNullOrWhiteSpace(c.IconName)))
            {
                if (CategoryIconHints.TryGetValue(nullIcon.Name, out var iconName))
                {
                    nullIcon.IconName = iconName;
                }
            }

            var result = categories.Select(StoreCategoryVM.CreateFrom).ToList();
            // The two meta categories are placed first, in this order, ahead of the API's own
            // categories.
            result.Insert(0, new StoreCategoryVM()
            {
                Name = "Popular Plugins",
                Description = "Frequently downloaded plugins",
                IconName = "trophy",
                Id = PopularMetaCategory,
            });
            result.Insert(1, new StoreCategoryVM()
            {
                Name = "Installed Plugins",
                Description = "Plugins installed on this server",
                IconName = "hard_drive_2",
                Id = InstalledMetaCategory,
            });
            return result;
        }

        /// <summary>
        /// The Installed meta category is answered from the datastore. The Popular one queries all
        /// resources sorted by download count in descending order ("-downloads"). Any other id is
        /// passed to the API as a category id.
        /// </summary>
        public override async Task<PagedStoreRecords> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50)
        {

            if (categoryId == InstalledMetaCategory)
                return await GetInstalledEntries(page, pageSize);

            var uri = categoryId == PopularMetaCategory
                ? $"{ServerBaseURI}resources?page={page}&size={pageSize}&sort=-downloads"
                : $"{ServerBaseURI}categories/{categoryId}/resources?page={page}&size={pageSize}";
            var req = HttpClient.GetAsync(uri);
            if (!req.Result.IsSuccessStatusCode)
                return PagedStoreRecords.Empty;

            // The paging figures returned to the caller come from the response headers rather than
            // from the body.
            var resultTotalCount = int.Parse(req.Result.Headers.GetValues("X-Total")?.FirstOrDefault() ?? "0");
            var resultPageSize = int.Parse(req.Result.Headers.GetValues("X-Page-Size")?.FirstOrDefault() ?? "0");
            var resultPage = int.Parse(req.Result.Headers.GetValues("X-Page-Index")?.FirstOrDefault() ?? "0");

            var json = await req.Result.Content.ReadAsStringAsync();

            var resources = JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(json);
            if (resources is null)
                return PagedStoreRecords.Empty;

            // Each resource is wrapped and then given local install state, so installed plugins
            // show as installed in listings.
            var result = resources.Select(SpigetEntry.From).ToList();
            result.ForEach(PopulateInstallInfo);
            return new PagedStoreRecords(resultTotalCount, resultPage, resultPageSize, result);
        }

        /// <summary>
        /// Copies install state from the matching record onto the entry. Entries are shared through
        /// the cache, so this runs on each read rather than once.
        /// </summary>
        private void PopulateInstallInfo(SpigetEntry entry)
        {
            var installed = FindInstalledItem(entry.Id);
            if (installed != null)
            {
                entry.IsInstalled = true;
                entry.InstalledVersion = installed.InstalledVersion;
                entry.InstalledDate = installed.InstalledOn;
                entry.Disabled = installed.Disabled;
                entry.AutoUpdate = installed.AutoUpdate;
            }
            else
            {
                entry.IsInstalled = false;
                entry.InstalledVersion = string.Empty;
                entry.InstalledDate = null;
            }
        }

        /// <summary>
        /// Returns null when the request fails or the body deserializes to null. Otherwise the
        /// entry is cached under the id exactly as passed in.
        /// </summary>
        public override async Task<IStoreEntry> GetEntry(string id)
        {
            // On a cache hit, the install state is refreshed because installs and removals do not
            // touch the cache.
            if (EntryCache.TryGetValue(id, out var existingEntry))
            {
                PopulateInstallInfo(existingEntry);
                return existingEntry;
            }

            var req = HttpClient.GetAsync(ServerBaseURI + "resources/" + id);
            if (!req.Result.IsSuccessStatusCode)
                return null;

            var json = await req.Result.Content.ReadAsStringAsync();
            var resource = JsonConvert.DeserializeObject<SpigetResource>(json);
            if (resource is null)
                return null;

            var entry = new SpigetEntry(resource);
            // The same instance is stored and returned, so later PopulateInstallInfo calls on
            // cache hits update that instance.
            EntryCache.Set(id, entry);
            PopulateInstallInfo(entry);
            return entry;
        }

        /// <summary>
        /// Uses the same id and store-name match as FindInstalledItem but only tests for existence.
        /// </summary>
        public bool IsInstalled(string id)
        {
            return datastore.Table<InstalledItem>().Any(i => i.EntryId == id && i.StoreName == nameof(SpigetStore));
        }

        public override Task<PagedStoreRecords> GetUpdates(int page = 0, int pageSize = 50)
        {
            return GetInstalledEntries(true, page, pageSize);
        }

        public override Task<PagedStoreRecords> GetInstalledEntries(int page = 0, int pageSize = 50)
        {
            return GetInstalledEntries(false, page, pageSize);
        }

        /// <summary>
        /// Performs one GetEntry per installed id, which means a network request for each id not in
        /// the cache. Ids the API no longer resolves are dropped. Entries with an update available
        /// sort first, then by name, before the page is cut.
        /// </summary>
        public async Task<PagedStoreRecords> GetInstalledEntries(bool updatesOnly, int page = 0, int pageSize = 50)
        {
            // Only rows tagged with this store's name are considered.
            var installed = datastore.Get<InstalledItem>(i => i.StoreName == nameof(SpigetStore)).Select(i => i.EntryId).ToList();
            var result = new List<IStoreEntry>();
            foreach (var id in installed)
            {
                var entry = await GetEntry(id);
                if (entry is not null && (!updatesOnly || entry.UpdateAvailable))
                    result.Add(entry);
            }

            return PagedStoreRecords.From(
                result.OrderByDescending(e => e.UpdateAvailable)
                      .ThenBy(e => e.Name),
                pageSize,
                page);
        }

        /// <summary>
        /// The first record for this store and id, or null. Callers treat null as "not installed".
        /// </summary>
        private InstalledItem? FindInstalledItem(string id)
        {
            return datastore.Get<InstalledItem>(i => i.EntryId == id && i.StoreName == nameof(SpigetStore)).FirstOrDefault();
        }

        /// <summary>
        /// Looks up the entry before creating the task, so an unknown id fails immediately without
        /// a running task. The actual work happens inside the task body.
        /// </summary>
        public override async Task<RunningTask> InstallEntry(string id)
        {
            var entry = await GetEntry(id);

            if (entry is not SpigetEntry spigetEntry)
                return RunningTask.FailureReason($"No such entry with id {id}");

            // The label depends on the install state at the time of the call. After UpdateEntry
            // has removed the old files, this therefore reads "Installing".
            string taskName = spigetEntry.IsInstalled ? "Updating " + spigetEntry.Name + "..." : "Installing " + spigetEntry.Name + "...";

            return RunningTasks.CreateTask(taskName)
                .RunAsync(async task =>
                {
                    try
                    {
                        // The before and after events bracket a successful install. The after
                        // event is not raised when InstallPlugin fails.
                        BeforeInstallEntry?.Invoke(this, new(spigetEntry));

                        var result = await InstallPlugin(spigetEntry, task);
                        // Converts a failed result into an exception, so that the single catch
                        // block below ends the task as failed with the reason text.
                        if (!result.Status)
                            throw new InvalidOperationException(result.Reason);

                        AfterInstallEntry?.Invoke(this, new(spigetEntry));
                        task.End(TaskState.Completed, "");
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, $"Failed to install {spigetEntry.Name}: {ex.Message}");
                    }
                });
        }

        /// <summary>
        /// Downloads the plugin, replaces any existing install, places the file or files under the
        /// plugins folder, then writes a new InstalledItem. Early failures return a failure result
        /// and delete the temp file once it exists.
        /// </summary>
        private async Task<ActionResult> InstallPlugin(SpigetEntry entry, RunningTask task)
        {
            if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
                return ActionResult.FailureReason($"No download URL for entry {entry.Name}");

            // The file name is taken from the download URL, and the extension comes from File.Type
            // unless the type is "external". The type is used as is, so it must carry a leading
            // dot to match the .zip and .jar branches. For example, a URL ending
            // "download?version=456" has no extension; with type ".jar", fname becomes
            // "<Name>.123.jar".
            var fname = Path.GetFileName(entry.DownloadUrl);
            var ext = entry.res.File.Type == "external" ? Path.GetExtension(fname) : entry.res.File.Type;
            if (Path.GetExtension(fname) != ext)
                fname = entry.Name + "." + entry.Id + ext;

            // A GUID keeps parallel downloads of the same id apart. Because ext comes from remote
            // data, the check confirms the temp name still resolves inside the temp folder.
            var temp = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");
            if (!IsPathInside(Path.GetTempPath(), temp))
            {
                task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
            }
            // The download happens before the old install is removed, so a failed download leaves
            // the existing plugin in place.
            if (!await Utilities.DownloadFileWithProgressAsync(entry.DownloadUrl, temp, task, false, "CaldaNix/AMP_DLM"))
                return ActionResult.FailureReason($"Failed to download {entry.Name}");

            // An existing install is removed only after a successful download. If that removal
            // fails, the new file is discarded and the removal's failure is returned.
            if (entry.IsInstalled)
            {
                var uninstallResult = await DeleteEntry(entry.Id);
                if (!uninstallResult.Status)
                {
                    File.Delete(temp);
                    return uninstallResult;
                }
            }

            // Preventative measure against anti-virus locking up the downloaded file.
            if (OperatingSystem.IsWindows())
                File.SetAttributes(temp, FileAttributes.Temporary);

            var installedFiles = new List<string>();

            // Extraction always targets the active plugins folder, whatever the old Disabled state
            // was, and the new record starts out enabled.
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Extract the zip to plugins directory
                var extractPath = Path.Combine(App.BaseDirectory, PluginsDir);
                Directory.CreateDirectory(extractPath);
                try
                {
                    var extracted = new List<string>();
                    // The helper fills extracted with the names of the files it wrote. Those names
                    // become the install's file list, used later by DeleteEntry and
                    // SetEntryDisabled.
                    await Utilities.ExtractZipArchiveAsync(temp, extractPath, null, null, null, true, false, null, extracted);
                    installedFiles.AddRange(extracted);
                }
                catch (Exception ex)
                {
                    File.Delete(temp);
                    task?.End(TaskState.Failed, $"Failed to extract {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
                }
            }
            else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            {
                // copy the .jar file directly
                var destPath = Path.Combine(App.BaseDirectory, PluginsDir, fname);
                // fname can come from the URL or the resource name, so the target path is checked
                // to stay inside the plugins folder before anything is moved.
                if (!IsPathInside(Path.Combine(App.BaseDirectory, PluginsDir), destPath))
                {
                    File.Delete(temp);
                    task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file {fname} is not in the plugins directory.");
                    return ActionResult.FailureReason($"File {fname} is not in the plugins directory.");
                }
                // Overwrites a same-named jar that may have come from another source.
                File.Move(temp, destPath, overwrite: true);
                installedFiles.Add(fname);

                // Clears the Temporary attribute set above, which the move carries over to the
                // installed jar.
                if (OperatingSystem.IsWindows())
                    File.SetAttributes(destPath, FileAttributes.Normal);
            }
            else
            {
                File.Delete(temp);
                task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
            }

            // The installed version is the resource's version UUID, the same value the entry
            // exposes as Version.
            var installItem = new InstalledItem()
            {
                EntryId = entry.Id,
                StoreName = nameof(SpigetStore),
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles
            };

            datastore.Add(installItem);

            // Only the zip path still has a temp file at this point; the jar was moved away from
            // it.
            File.Delete(temp);

            return ActionResult.Success;
        }

        /// <summary>
        /// Appending the separator makes the test work on whole folder names. For example, with
        /// base "/srv/plugins", "/srv/plugins/a.jar" passes but "/srv/plugins2/a.jar" fails.
        /// Comparison ignores case on Windows only.
        /// </summary>
        private static bool IsPathInside(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the stored flag changes; no files are touched.
        /// </summary>
        public override Task SetEntryAutoUpdate(string id, bool autoUpdate)
        {
            var item = FindInstalledItem(id);
            if (item == null)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            item.AutoUpdate = autoUpdate;
            datastore.Update(item);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves each recorded file between the plugins and plugins.disabled folders, creating the
        /// target folder if needed. Requesting the current state returns at once without touching
        /// files or the record.
        /// </summary>
        public override Task SetEntryDisabled(string id, bool disabled)
        {
            var item = FindInstalledItem(id);
            if (item == null)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            // Files missing from the source folder are skipped. The record is saved after the
            // moves, so its Disabled flag tells DeleteEntry which folder to look in.
            if (item.Disabled == disabled)
                return Task.FromResult(ActionResult.Success);

            item.Disabled = disabled;
            var pluginsDir = Path.Combine(App.BaseDirectory, PluginsDir);
            var disabledPluginsDir = Path.Combine(App.BaseDirectory, DisabledPluginsDir);
            if (disabled)
            {
                if (!Directory.Exists(disabledPluginsDir))
                    Directory.CreateDirectory(disabledPluginsDir);

                // Move the plugin files to disabled location
                foreach (var file in item.EntryInstalledFiles ?? new())
                {
                    var sourcePath = Path.Combine(pluginsDir, file);
                    var destPath = Path.Combine(disabledPluginsDir, file);
                    if (File.Exists(sourcePath))
                        File.Move(sourcePath, destPath, overwrite: true);
                }
            }
            else
            {
                if (!Directory.Exists(pluginsDir))
                    Directory.CreateDirectory(pluginsDir);

                // Move the plugin files back to the plugins directory
                foreach (var file in item.EntryInstalledFiles ?? new())
                {
                    var sourcePath = Path.Combine(disabledPluginsDir, file);
                    var destPath = Path.Combine(pluginsDir, file);
                    if (File.Exists(sourcePath))
                        File.Move(sourcePath, destPath, overwrite: true);
                }
            }

            datastore.Update(item);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the old files and record before reinstalling, so InstallEntry runs as a fresh
        /// install. If the new install then fails, the entry remains uninstalled.
        /// </summary>
        public override async Task<RunningTask> UpdateEntry(string id)
        {
            if (!IsInstalled(id))
                return RunningTask.FailureReason($"Entry {id} is not installed.");

            var entry = await GetEntry(id);
            if (entry is null)
                return RunningTask.FailureReason($"No such entry with id {id}");

            // simply delete all the old installed files and reinstall
            var uninstallResult = await DeleteEntry(id);
            if (!uninstallResult.Status)
                return RunningTask.FailureReason($"Failed to uninstall {id}: {uninstallResult.Reason}");

            return await InstallEntry(id);
        }

        /// <summary>
        /// A blank term returns an empty page without calling the API. Results go through the same
        /// wrapping and install-state overlay as category listings.
        /// </summary>
        public override async Task<PagedStoreRecords> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
                return PagedStoreRecords.Empty;

            // The term is escaped because it becomes a path segment, not a query parameter.
            var uri = $"{ServerBaseURI}search/resources/{Uri.EscapeDataString(searchTerm)}?page={page}&size={pageSize}";
            var req = await HttpClient.GetAsync(uri);
            if (!req.IsSuccessStatusCode)
                return PagedStoreRecords.Empty;

            var resultTotalCount = int.Parse(req.Headers.GetValues("X-Total")?.FirstOrDefault() ?? "0");
            var resultPageSize = int.Parse(req.Headers.GetValues("X-Page-Size")?.FirstOrDefault() ?? "0");
            var resultPage = int.Parse(req.Headers.GetValues("X-Page-Index")?.FirstOrDefault() ?? "0");

            var json = await req.Content.ReadAsStringAsync();

            var resources = JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(json);
            if (resources is null)
                return PagedStoreRecords.Empty;

            var result = resources.Select(SpigetEntry.From).ToList();
            result.ForEach(PopulateInstallInfo);
            return new PagedStoreRecords(resultTotalCount, resultPage, resultPageSize, result);
        }
    }
}
