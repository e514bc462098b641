using Talvario.Launcher.Core;

// Installs the client of a shard as a launcher does:
// dotnet run --project example -- <catalog-url> <install-root> <shard-id>
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <catalog-url> <install-root> <shard-id>");
    return 1;
}
var shard = Catalog.Shards.FirstOrDefault(s => s.Id == args[2]);
var profile = shard == null ? null : Catalog.GetProfile(shard);
if (profile == null)
{
    Console.Error.WriteLine($"No client profile for shard '{args[2]}'.");
    return 1;
}
try
{
    using var http = new HttpClient();
    var downloader = new PackageDownloader(http);
    var catalog = await downloader.FetchCatalogAsync(args[0]);
    var package = catalog.Packages.FirstOrDefault(p => p.ProfileId == profile.Id)
        ?? throw new InvalidDataException($"The catalog has no package for {profile.Name}.");
    var manager = new ClientManager(args[1]);
    await downloader.DownloadAndInstallAsync(package, profile, manager, new ConsoleProgress());
    var folder = Path.Combine(manager.Root, profile.Id);
    Console.WriteLine($"\nInstalled {profile.Name} {package.Version} in {folder}");
    var repaired = LoginConfiguration.RepairKnownAddress(folder);
    Console.WriteLine(repaired ? "login.cfg: login server repaired" : "login.cfg: unchanged");
    Console.WriteLine("Assistants: " + string.Join(", ", AssistantCatalog.ForProfile(profile.Id).Select(a => a.Name)));
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<PackageTransferProgress>
{
    public void Report(PackageTransferProgress value) => Console.Write($"\r{value.Fraction:P0}");
}
