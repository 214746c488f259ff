// The host's (AMP's) part: AMP's panel is not rebuilt. This console starts the plug-in as AMP would, with the
// stand-in services of stubs/ModuleShared for an instance directory, and runs each store job from a typed command.
using ModuleShared;
using StorePlugin;

const string Usage = "usage: stores | categories STORE | browse STORE CATEGORY [TYPE] [FILTERS] | search STORE TERM [FILTERS] | filters STORE [KEY [FILTERS]] | show|install|uninstall|disable|enable STORE ID | quit  (STORE: Modrinth or Hangar; FILTERS: Key=Value words)";

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: StoreHost INSTANCE_DIR");
    return 1;
}

// CreateDirectory returns the directory whether or not it already existed, and FullName makes the
// path absolute, so the banner and both host services get the same absolute path.
string instanceDir = Directory.CreateDirectory(args[0]).FullName;
var plugin = new PluginMain(new ApplicationWrapper(instanceDir), new RunningTasksManager(), new JsonDataStoreProvider(instanceDir));
Console.WriteLine($"Instance {instanceDir}: type a command, or 'quit'.");

// The loop ends at end of input (ReadLine gives null) or on 'quit' with any surrounding spaces; a
// blank line yields no words and falls through to the usage text.
while (Console.ReadLine() is string line && line.Trim() != "quit")
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        await Run(words);
    }
    catch (Exception ex)
    {
        // A failing command, such as a duplicate filter key or a failed request, prints only its
        // message, and the loop then reads the next line.
        Console.WriteLine($"error: {ex.Message}");
    }
}
return 0;

async Task Run(string[] words)
{
    if (words is ["stores"])
    {
        foreach (StoreBase s in plugin.Stores)
        {
            Console.WriteLine($"{s.Name}: {s.Description}\n  install: {s.CanInstall}, uninstall: {s.CanUninstall}, update: {s.CanUpdate}, enable/disable: {s.CanEnableDisable}");
        }
        return;
    }

    // The second word picks a store by case-insensitive name, so 'modrinth' finds Modrinth; a
    // one-word command other than 'stores' gets the usage text.
    StoreBase? store = words.Length > 1 ? plugin.Stores.FirstOrDefault(s => s.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
    if (store is null)
    {
        Console.WriteLine(Usage);
        return;
    }
    string[] rest = words.Skip(2).Where(w => !w.Contains('=')).ToArray();
    // Each word holding '=' is split at its first '=', so 'A=b=c' gives key A and value 'b=c'; the
    // same key given twice makes ToDictionary throw.
    Dictionary<string, string> filters = words.Skip(2).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);

    // Commands are told apart by name and by the count of plain words after the store: 'browse
    // Modrinth mod X=y' gives (browse, 1).
    switch (words[0], rest.Length)
    {
        case ("categories", 0):
            foreach (IStoreCategory c in await store.GetCategories(null!))
            {
                Console.WriteLine($"  {c.Id}  {c.Name}  {c.Type}");
            }
            break;
        case ("browse", 1 or 2):
            PrintPage(await store.GetEntriesForCategoryWithFilters(null!, rest[0], rest.ElementAtOrDefault(1) ?? "", filters, 0, 20));
            break;
        case ("search", >= 1):
            // All remaining plain words form the term: 'search Hangar world edit' searches for
            // 'world edit'. The result is the first page of 20.
            PrintPage(await store.SearchWithFilters(null!, string.Join(' ', rest), filters, 0, 20));
            break;
        case ("filters", 0):
            Console.WriteLine($"  {string.Join(", ", store.GetSupportedFilterKeys())}");
            break;
        case ("filters", 1):
            Console.WriteLine($"  {string.Join(", ", await store.GetAvailableFilterValues(rest[0], filters))}");
            break;
        case ("show", 1):
            Console.WriteLine(await store.GetEntry(rest[0]) is IStoreEntry entry ? EntryLine(entry) : $"  no such entry: {rest[0]}");
            break;
        // When the store cannot install, this guard fails and the command reaches the 'does not
        // offer' case below.
        case ("install", 1) when store.CanInstall:
            RunningTask task = (await store.InstallEntryWithFilters(rest[0], filters))!;
            await task.Ended;
            Console.WriteLine($"  {task.Name} {task.State} {task.Message}");
            break;
        case ("uninstall", 1) when store.CanUninstall:
            ActionResult result = await store.DeleteEntry(rest[0]);
            Console.WriteLine(result.Status ? $"  uninstalled {rest[0]}" : $"  refused: {result.Reason}");
            break;
        case ("disable" or "enable", 1) when store.CanEnableDisable:
            Task change = store.SetEntryDisabled(rest[0], words[0] == "disable");
            await change;
            // SetEntryDisabled is typed as a plain Task. When a store returns Task<ActionResult>,
            // a false Status prints its reason; otherwise the command word plus 'd' reports
            // success, as in 'disabled'.
            Console.WriteLine(change is Task<ActionResult> { Result.Status: false } refused ? $"  refused: {refused.Result.Reason}" : $"  {words[0]}d {rest[0]}");
            break;
        case ("install" or "uninstall" or "disable" or "enable", 1):
            Console.WriteLine($"  {store.Name} does not offer {words[0]}.");
            break;
        default:
            Console.WriteLine(Usage);
            break;
    }
}

static void PrintPage(PagedRecords<IStoreEntry> page)
{
    // Page is zero-based, so the first page prints as page 1.
    Console.WriteLine($"  {page.TotalCount} found, page {page.Page + 1}:");
    foreach (IStoreEntry entry in page.Records)
    {
        Console.WriteLine(EntryLine(entry));
    }
}

static string EntryLine(IStoreEntry entry) =>
    $"  {entry.Id}  {entry.Name}  {entry.Version}{(entry.IsInstalled ? "  installed" : "")}{(entry.IsDisabled ? "  disabled" : "")}";
