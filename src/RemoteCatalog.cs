/*
 * Records describing a versioned catalog of downloadable client packages, plus download progress
 * reporting.
 */
namespace Talvario.Launcher.Core;

public sealed record RemotePackage(
    string ProfileId,
    string Version,
    string Url,
    string Sha256,
    long SizeBytes);

public sealed record RemoteCatalog(
    int SchemaVersion,
    List<RemotePackage> Packages);

public sealed record PackageTransferProgress(
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond)
{
    /// <summary>
    /// Fraction is 0 when TotalBytes is zero or negative; 512 of 2048 bytes gives 0.25.
    /// </summary>
    public double Fraction => TotalBytes > 0
        ? (double)BytesReceived / TotalBytes
        : 0;
}
