/*
 * Describes one store entry: the catalogue data that the store reports and the local install
 * state, with update availability derived from the two.
 */
using System;

namespace StorePlugin
{
    public interface IStoreEntry
    {
        string Id { get; }
        string Slug { get; }
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string AuthorName { get; }
        string AuthorId { get; }
        string[] Tags { get; }
        string[] Categories { get; }
        string[] Dependencies { get; }
        string[] Provides { get; }
        int DownloadCount { get; }
        string DownloadUrl { get; }
        string SourceUrl { get; }
        string IconUrl { get; }
        string DiscussionUrl { get; }
        string[] ScreenshotUrls { get; }
        int? RatingStars { get; }
        int? RatingCount { get; }
        int SizeKB { get; }
        bool IsInstalled { get; }
        string InstalledVersion { get; }
        DateTime? InstalledDate { get; }
        bool Disabled { get; }
        bool AutoUpdate { get; }

        /// <summary>
        /// Any difference in the version strings counts, not only a newer one: installed 1.4.0
        /// against a store version of 1.3.0 still gives true. It is never true while the entry is
        /// not installed.
        /// </summary>
        bool UpdateAvailable => IsInstalled && InstalledVersion != Version;
    }
}
