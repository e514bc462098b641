/*
 * Downloads client packages described by a JSON catalog fetched over HTTPS. FetchCatalogAsync
 * rejects the catalog unless its schema is 1 and every package has unique profile ids, valid URLs,
 * sizes and hashes. Both download methods stream the archive into a randomly named zip under
 * manager.Root, checking its size and SHA-256 as they go. DownloadAndInstallAsync hands the
 * verified zip to ClientManager.ImportZip and always deletes it afterwards.
 * DownloadVerifiedPackageAsync returns the path instead and leaves deleting the file to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Talvario.Launcher.Core;

public sealed class PackageDownloader
{
    /// <summary>
    /// Supplied by the caller and not disposed here.
    /// </summary>
    readonly HttpClient _http;
    public PackageDownloader(HttpClient http) => _http=http;

    public async Task<RemoteCatalog> FetchCatalogAsync(string catalogUrl, CancellationToken ct = default){
        RequireHttps(catalogUrl);
        using var response=await _http.GetAsync(catalogUrl,HttpCompletionOption.ResponseHeadersRead,ct);
        response.EnsureSuccessStatusCode();
        await using var stream=await response.Content.ReadAsStreamAsync(ct);
        var catalog=await JsonSerializer.DeserializeAsync<RemoteCatalog>(stream,new JsonSerializerOptions{PropertyNameCaseInsensitive=true},ct);
        // Only schema version 1 with a non-null package list is accepted.
        if(catalog==null || catalog.SchemaVersion!=1 || catalog.Packages==null) throw new InvalidDataException("Unsupported package catalog.");
        // Profile ids are compared without regard to case, so "A" and "a" count as duplicates.
        if(catalog.Packages.GroupBy(p=>p.ProfileId,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()!=1)) throw new InvalidDataException("Duplicate profile in catalog.");
        foreach(var p in catalog.Packages){
            RequireHttps(p.Url);
            // The size must be between 1 and 2,000,000,000 bytes, and the hash must be exactly 64
            // hex digits.
            if(p.SizeBytes<=0 || p.SizeBytes>2_000_000_000 || p.Sha256.Length!=64 || !p.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid package metadata.");
        }
        return catalog;
    }

    public async Task DownloadAndInstallAsync(RemotePackage package, ClientProfile profile, ClientManager manager, IProgress<PackageTransferProgress>? progress=null, CancellationToken ct=default){
        if(!string.Equals(package.ProfileId,profile.Id,StringComparison.Ordinal)) throw new InvalidDataException("Package does not match selected profile.");
        RequireHttps(package.Url);
        Directory.CreateDirectory(manager.Root);
        var temp=Path.Combine(manager.Root,".download-"+Guid.NewGuid().ToString("N")+".zip");
        // The finally block deletes the temporary zip on success as well as failure, after
        // ImportZip has used it.
        try
        {
            using var response=await _http.GetAsync(package.Url,HttpCompletionOption.ResponseHeadersRead,ct);
            response.EnsureSuccessStatusCode();
            await using var source=await response.Content.ReadAsStreamAsync(ct);
            // The file is closed at the end of this block, so HashFile and ImportZip see the
            // complete contents.
            await using(var dest=File.Create(temp))
            {
                var buffer=new byte[128*1024];
                long total=0; int n;
                var timer=Stopwatch.StartNew();
                while((n=await source.ReadAsync(buffer,ct))>0){
                    total+=n;
                    // Stops before writing the chunk that crosses the declared size, so the file
                    // never holds more than SizeBytes bytes.
                    if(total>package.SizeBytes) throw new InvalidDataException("Download exceeds declared size.");
                    await dest.WriteAsync(buffer.AsMemory(0,n),ct);
                    // The rate is in bytes per second; the 0.001-second floor avoids dividing by
                    // zero on the first chunk.
                    progress?.Report(new PackageTransferProgress(total,package.SizeBytes,total/Math.Max(timer.Elapsed.TotalSeconds,0.001)));
                }
                // A stream that ends early is rejected just like an oversized one.
                if(total!=package.SizeBytes) throw new InvalidDataException("Download size mismatch.");
            }
            ct.ThrowIfCancellationRequested();
            if(!string.Equals(ClientManager.HashFile(temp),package.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Download SHA-256 mismatch. Package rejected.");
            ct.ThrowIfCancellationRequested();
            manager.ImportZip(temp,profile,package.Version,package.Sha256);
        }
        finally{ if(File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Downloads and verifies a package to a temporary archive and returns
    /// its path without touching the current installation.
    /// </summary>
    public async Task<string> DownloadVerifiedPackageAsync(RemotePackage package, ClientProfile profile, ClientManager manager, IProgress<PackageTransferProgress>? progress=null, CancellationToken ct=default)
    {
        if(!string.Equals(package.ProfileId,profile.Id,StringComparison.Ordinal)) throw new InvalidDataException("Package does not match selected profile.");
        RequireHttps(package.Url);
        // Checks the metadata itself with the same limits as FetchCatalogAsync, plus a check for a
        // blank hash.
        if(package.SizeBytes<=0 || package.SizeBytes>2_000_000_000 || string.IsNullOrWhiteSpace(package.Sha256) || package.Sha256.Length!=64 || !package.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid package metadata.");
        Directory.CreateDirectory(manager.Root);
        var temp=Path.Combine(manager.Root,".repair-download-"+Guid.NewGuid().ToString("N")+".zip");
        // The temporary zip is deleted only when an exception occurs. On success its path is
        // returned, and the caller owns the file.
        try
        {
            using var response=await _http.GetAsync(package.Url,HttpCompletionOption.ResponseHeadersRead,ct);
            response.EnsureSuccessStatusCode();
            await using var source=await response.Content.ReadAsStreamAsync(ct);
            await using(var dest=File.Create(temp))
            {
                var buffer=new byte[128*1024]; long total=0; int n; var timer=Stopwatch.StartNew();
                while((n=await source.ReadAsync(buffer,ct))>0){
                    total+=n; if(total>package.SizeBytes) throw new InvalidDataException("Download exceeds declared size.");
                    await dest.WriteAsync(buffer.AsMemory(0,n),ct);
                    progress?.Report(new PackageTransferProgress(total,package.SizeBytes,total/Math.Max(timer.Elapsed.TotalSeconds,0.001)));
                }
                if(total!=package.SizeBytes) throw new InvalidDataException("Download size mismatch.");
            }
            ct.ThrowIfCancellationRequested();
            if(!string.Equals(ClientManager.HashFile(temp),package.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Download SHA-256 mismatch. Package rejected.");
            return temp;
        }
        catch{ if(File.Exists(temp)) File.Delete(temp); throw; }
    }

    /// <summary>
    /// Accepts only absolute https URLs with no user-info part; relative URLs and other schemes
    /// throw.
    /// </summary>
    static void RequireHttps(string url){
        if(!Uri.TryCreate(url,UriKind.Absolute,out var u) || u.Scheme!=Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)) throw new InvalidDataException("Only HTTPS package URLs without embedded credentials are permitted.");
    }
}
