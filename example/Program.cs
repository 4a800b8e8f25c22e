// Plays the host: makes the panel's services for one game server folder, loads the plug-in and runs one command on its store.
using ModuleShared;
using StorePlugin;

// Needs at least a server folder and a command; otherwise it prints usage and exits with code 1,
// the same code that an unknown command gives.
if (args.Length < 2)
{
    Console.WriteLine("usage: <serverDir> <command> [args]");
    return 1;
}

// Page size for the four listing commands.
const int PageSize = 4;
var serverDir = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Path.Combine(serverDir, "plugins"));
var main = new PluginMain(new ApplicationWrapper(serverDir), new RunningTasksManager(), new SqliteDataStoreProvider(Path.Combine(serverDir, "datastore.db")));
// PluginMain builds a single store, so this is always the SpigetStore.
var store = main.Stores[0];
var id = args.Length > 2 ? args[2] : string.Empty;
// A missing or non-numeric fourth argument gives page 0. For autoupdate that argument is the
// on/off word, so page stays 0 and is not used.
var page = args.Length > 3 && int.TryParse(args[3], out var p) ? p : 0;

switch (args[1])
{
    case "stores":
        foreach (var s in main.Stores)
            Console.WriteLine($"{s.Name}: {s.Description}\n  logo {s.LogoUrl}\n  install {s.CanInstall}, uninstall {s.CanUninstall}, update {s.CanUpdate}, enable/disable {s.CanEnableDisable}, unavailable {s.Unavailable}\n  colours {s.BrandColor1} {s.BrandColor2} {s.BrandColor3}");
        break;
    case "categories":
        foreach (var c in await store.GetCategories(null!))
            Console.WriteLine($"{c.Id}\t{c.Name}\ticon: {c.IconName}\t{c.Description}");
        break;
    case "browse": Print(await store.GetEntriesForCategory(null!, id, page, PageSize)); break;
    case "search": Print(await store.Search(null!, id, page, PageSize)); break;
    // Updates and installed always list page 0 and ignore the page argument.
    case "updates": Print(await store.GetUpdates(0, PageSize)); break;
    case "installed": Print(await store.GetInstalledEntries(0, PageSize)); break;
    case "show":
        var entry = await store.GetEntry(id);
        Console.WriteLine(entry is null ? $"No such entry: {id}" : $"{Line(entry)}\n  {entry.Description}\n  download {entry.DownloadUrl}\n  icon {entry.IconUrl}");
        break;
    case "install": await Run(store.InstallEntry(id)); break;
    case "update": await Run(store.UpdateEntry(id)); break;
    case "uninstall": await Report(store.DeleteEntry(id)); break;
    case "disable": await Report(store.SetEntryDisabled(id, true)); break;
    case "enable": await Report(store.SetEntryDisabled(id, false)); break;
    // Only the exact word on turns auto-update on; any other fourth argument, or none, turns it
    // off.
    case "autoupdate": await Report(store.SetEntryAutoUpdate(id, args.Length > 3 && args[3] == "on")); break;
    default:
        Console.WriteLine($"Unknown command: {args[1]}");
        return 1;
}
return 0;

static string Line(IStoreEntry e) => $"{e.Id}\t{e.Name}\t{e.Version}\t{e.DownloadCount} downloads"
    + (e.IsInstalled ? $"\tinstalled {e.InstalledVersion}{(e.Disabled ? ", disabled" : "")}{(e.AutoUpdate ? ", auto-update" : "")}{(e.UpdateAvailable ? ", update available" : "")}" : "");

static void Print(PagedStoreRecords records)
{
    Console.WriteLine($"page {records.Page} (size {records.PageSize}) of {records.TotalCount} in all");
    foreach (var e in records.Records)
        Console.WriteLine(Line(e));
}

// The first await yields the task object, which may still be working in the background. Waiting on
// Completion makes the printed State and Message final.
static async Task Run(Task<RunningTask> start)
{
    var task = await start;
    await task.Completion;
    Console.WriteLine($"{task.Name}: {task.State} {task.Message}");
}

static async Task Report(Task action)
{
    await action;
    // SetEntryDisabled and SetEntryAutoUpdate are typed as plain Task, so Result is read only when
    // the task really is a Task<ActionResult>. Any other task, or a true Status, prints OK.
    // Reading Result here does not block, because the task has already finished.
    Console.WriteLine(action is Task<ActionResult> { Result: var r } && !r.Status ? $"Failed: {r.Reason}" : "OK");
}
