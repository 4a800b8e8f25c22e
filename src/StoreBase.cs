/*
 * Defines what every store offers the panel: descriptive flags, a logo and colours, browsing and
 * search that return pages, and install, update, delete and enable-disable actions. Subclasses
 * receive the host's application wrapper and task manager through the constructor, and they share
 * one HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;

namespace StorePlugin
{
    public abstract class StoreBase
    {
        protected StoreBase(IApplicationWrapper app, IRunningTasksManager tasks)
        {
            App = app;
            RunningTasks = tasks;
        }

        protected IApplicationWrapper App { get; }
        protected IRunningTasksManager RunningTasks { get; }
        /// <summary>
        /// Static, so one client serves every instance of every subclass; a header or timeout set
        /// on it applies to all stores.
        /// </summary>
        protected static HttpClient HttpClient { get; } = new();

        /// <summary>
        /// These are public settable delegates, not events, so any caller can replace or clear them
        /// with an assignment. Raising them is left to subclasses.
        /// </summary>
        public EventHandler<StoreEntryEventArgs>? BeforeInstallEntry { get; set; }
        public EventHandler<StoreEntryEventArgs>? AfterInstallEntry { get; set; }

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string LogoUrl { get; }
        public abstract bool CanInstall { get; }
        public abstract bool CanUninstall { get; }
        public abstract bool CanUpdate { get; }
        public abstract bool CanEnableDisable { get; }
        public abstract bool Unavailable { get; }
        public abstract string BrandColor1 { get; }
        public abstract string BrandColor2 { get; }
        public abstract string BrandColor3 { get; }

        /// <summary>
        /// Every paged query here defaults to page 0 and a page size of 50.
        /// </summary>
        public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50);
        public abstract Task<PagedStoreRecords> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50);
        public abstract Task<PagedStoreRecords> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50);
        public abstract Task<IStoreEntry> GetEntry(string id);
        public abstract Task<PagedStoreRecords> GetUpdates(int page = 0, int pageSize = 50);
        public abstract Task<PagedStoreRecords> GetInstalledEntries(int page = 0, int pageSize = 50);
        /// <summary>
        /// Install and update return a RunningTask that may still be working; callers wait on its
        /// Completion before reading State, as Program and the tests do.
        /// </summary>
        public abstract Task<RunningTask> InstallEntry(string id);
        public abstract Task<RunningTask> UpdateEntry(string id);
        public abstract Task<ActionResult> DeleteEntry(string id);
        /// <summary>
        /// Declared as a plain Task, but the tests cast the result to Task&lt;ActionResult&gt; to
        /// read Status.
        /// </summary>
        public abstract Task SetEntryDisabled(string id, bool disabled);
        public abstract Task SetEntryAutoUpdate(string id, bool autoUpdate);
    }
}
