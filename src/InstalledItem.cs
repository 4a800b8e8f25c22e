/*
 * One data store row for each installed entry: which store and version it came from, when it was
 * installed, its two flags and the files it put on disk.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace StorePlugin
{
    public class InstalledItem
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string EntryId { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string InstalledVersion { get; set; } = string.Empty;
        public DateTime InstalledOn { get; set; }
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }
        public string EntryInstalledFilesText { get; set; } = string.Empty;

        /// <summary>
        /// The list itself is not a column; it is held as text in EntryInstalledFilesText, which
        /// the attribute names.
        /// </summary>
        [TextBlob(nameof(EntryInstalledFilesText))]
        public List<string> EntryInstalledFiles { get; set; } = new();
    }
}
