/*
 * Event data that carries the store entry an install event is about.
 */
using System;

namespace StorePlugin
{
    public class StoreEntryEventArgs : EventArgs
    {
        public StoreEntryEventArgs(IStoreEntry entry) => Entry = entry;

        public IStoreEntry Entry { get; }
    }
}
