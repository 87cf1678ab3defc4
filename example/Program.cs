// The BigData SDK's example: queues files and strings with a BigDataManager, then pushes them.
// Usage: Example APPNAME APPID ARG... (an ARG naming an existing file is queued as a MessagePack
// file, the other ARGs are queued together as one collection of strings).
using Ixtelin.BigData;

var manager = new BigDataManager(args[0], args[1]);
manager.BigDataPushStatusEvent += (sender, e) => Console.WriteLine($"Push status: {e.Status}, file {e.FilePath}");

var strings = new List<string>();
foreach (var arg in args.Skip(2))
{
    if (File.Exists(arg))
    {
        Console.WriteLine($"Queued file {arg}: {await manager.QueueMessagePackFileAsync(arg)}");
    }
    else
    {
        strings.Add(arg);
    }
}

if (strings.Count > 0)
{
    Console.WriteLine($"Queued {strings.Count} strings: {await manager.QueueSerializableDataCollectionAsync(strings)}");
}

await manager.StartAsync();
await manager.PushDataAsync();
manager.Stop();
