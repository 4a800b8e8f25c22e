/*
 * Builds the plug-in's list of stores from the host services; the list holds exactly one
 * SpigetStore, which gets all three services.
 */
using System.Collections.Generic;
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
    public class PluginMain
    {
        public PluginMain(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            Stores = new StoreBase[] { new SpigetStore(app, tasks, datastore) };
        }

        public IReadOnlyList<StoreBase> Stores { get; }
    }
}
