using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Talvario.Launcher.Core.Tests;

public sealed class PackageDownloaderTests : IDisposable
{
    const string Url = "https://packages.test/uo1998.zip";
    readonly string _root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
    readonly Dictionary<string, byte[]> _served = new();

    public void Dispose() => Directory.Delete(_root, true);

    sealed class MemoryHandler(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(served.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    sealed class Recorder : IProgress<PackageTransferProgress>
    {
        public readonly List<PackageTransferProgress> Reports = new();
        public void Report(PackageTransferProgress value) => Reports.Add(value);
    }

    PackageDownloader Downloader() => new(new HttpClient(new MemoryHandler(_served)));

    static byte[] Zip(IEnumerable<string> names)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("data of " + name);
        return memory.ToArray();
    }

    RemotePackage Serve(byte[] body, long? size = null, string? sha = null)
    {
        _served[Url] = body;
        return new RemotePackage("uo1998", "1.0", Url, sha ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(body)), size ?? body.Length);
    }

    const string CatalogUrl = "https://packages.test/catalog.json";
    const string HttpsOnly = "Only HTTPS package URLs without embedded credentials are permitted.";
    static readonly string Sha = new('a', 64);

    static string CatalogJson(int schemaVersion = 1, string packageUrl = Url, string? sha256 = null, long size = 10, string? secondProfile = null)
    {
        string Entry(string profileId) => $$"""{"profileId":"{{profileId}}","version":"1.0","url":"{{packageUrl}}","sha256":"{{sha256 ?? Sha}}","sizeBytes":{{size}}}""";
        return $$"""{"schemaVersion":{{schemaVersion}},"packages":[{{Entry("uo1998")}}{{(secondProfile == null ? "" : "," + Entry(secondProfile))}}]}""";
    }

    [Fact]
    public async Task FetchCatalogReturnsAValidCatalog()
    {
        _served[CatalogUrl] = Encoding.UTF8.GetBytes(CatalogJson(secondProfile: "renaissance"));
        var catalog = await Downloader().FetchCatalogAsync(CatalogUrl);
        Assert.Equal(new RemotePackage("uo1998", "1.0", Url, Sha, 10), catalog.Packages[0]);
        Assert.Equal(["uo1998", "renaissance"], catalog.Packages.Select(p => p.ProfileId));
    }

    public static TheoryData<string, string, string> BadCatalogs => new()
    {
        { "http://packages.test/catalog.json", CatalogJson(), HttpsOnly },
        { "https://user:secret@packages.test/catalog.json", CatalogJson(), HttpsOnly },
        { CatalogUrl, CatalogJson(schemaVersion: 2), "Unsupported package catalog." },
        { CatalogUrl, CatalogJson(secondProfile: "UO1998"), "Duplicate profile in catalog." },
        { CatalogUrl, CatalogJson(packageUrl: "http://packages.test/uo1998.zip"), HttpsOnly },
        { CatalogUrl, CatalogJson(size: 0), "Invalid package metadata." },
        { CatalogUrl, CatalogJson(sha256: new string('g', 64)), "Invalid package metadata." },
    };

    [Theory]
    [MemberData(nameof(BadCatalogs))]
    public async Task FetchCatalogRefusesBadCatalogs(string url, string json, string message)
    {
        _served[url.Replace("user:secret@", "")] = Encoding.UTF8.GetBytes(json);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Downloader().FetchCatalogAsync(url));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task DownloadAndInstallImportsThePackageWithItsRecord()
    {
        var package = Serve(Zip(Catalog.OriginalAge.RequiredFiles));
        var manager = new ClientManager(_root);
        var progress = new Recorder();
        await Downloader().DownloadAndInstallAsync(package, Catalog.OriginalAge, manager, progress);

        Assert.Equal(1, progress.Reports[^1].Fraction);
        Assert.Equal("data of ANIM.MUL", File.ReadAllText(Path.Combine(_root, "uo1998", "ANIM.MUL")));
        var record = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(Path.Combine(_root, "uo1998.json")))!;
        Assert.Equal((Path.Combine(_root, "uo1998"), "1.0", package.Sha256), (record.Folder, record.Version, record.PackageSha256));
        Assert.Equal(ClientManager.HashFile(Path.Combine(_root, "uo1998", "CLIENT.EXE")), record.Hashes["CLIENT.EXE"]);
        Assert.Equal(7, record.Hashes.Count);
        Assert.Equal([Path.Combine(_root, "uo1998.json")], Directory.GetFiles(_root));
    }

    [Theory]
    [InlineData(1, false, "Download size mismatch.")]
    [InlineData(-1, false, "Download exceeds declared size.")]
    [InlineData(0, true, "Download SHA-256 mismatch. Package rejected.")]
    public async Task FailedDownloadsLeaveNothingBehind(int sizeChange, bool wrongHash, string message)
    {
        var body = Zip(Catalog.OriginalAge.RequiredFiles);
        var package = Serve(body, body.Length + sizeChange, wrongHash ? new string('0', 64) : null);
        var manager = new ClientManager(_root);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Downloader().DownloadAndInstallAsync(package, Catalog.OriginalAge, manager));
        Assert.Equal(message, error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_root));
        error = await Assert.ThrowsAsync<InvalidDataException>(() => Downloader().DownloadVerifiedPackageAsync(package, Catalog.OriginalAge, manager));
        Assert.Equal(message, error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public async Task PackageWithoutARequiredFileKeepsTheEarlierInstall()
    {
        var manager = new ClientManager(_root);
        await Downloader().DownloadAndInstallAsync(Serve(Zip(Catalog.OriginalAge.RequiredFiles)), Catalog.OriginalAge, manager);
        var record = File.ReadAllText(Path.Combine(_root, "uo1998.json"));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Downloader().DownloadAndInstallAsync(
            Serve(Zip(Catalog.OriginalAge.RequiredFiles.Where(f => f != "ART.MUL"))), Catalog.OriginalAge, manager));
        Assert.Equal("Package is missing ART.MUL.", error.Message);
        Assert.True(File.Exists(Path.Combine(_root, "uo1998", "ART.MUL")));
        Assert.Equal(record, File.ReadAllText(Path.Combine(_root, "uo1998.json")));
        Assert.Equal(["uo1998", "uo1998.json"], Directory.GetFileSystemEntries(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DownloadVerifiedPackageReturnsTheArchiveAndLeavesTheInstall()
    {
        var package = Serve(Zip(["CLIENT.EXE"]));
        var path = await Downloader().DownloadVerifiedPackageAsync(package, Catalog.OriginalAge, new ClientManager(_root));

        Assert.Equal(package.Sha256.ToLowerInvariant(), ClientManager.HashFile(path));
        Assert.Equal([path], Directory.GetFileSystemEntries(_root));
    }
}
