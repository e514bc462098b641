using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talvario.Launcher.Core;

/// <summary>
/// Holds the installed clients under Root: one folder per profile id, with its InstallRecord beside
/// it as &lt;profile id&gt;.json.
/// </summary>
public sealed class ClientManager
{
    public string Root { get; }
    public ClientManager(string root) => Root=Path.GetFullPath(root);

    public static string HashFile(string path){
        using var f=File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    /// <summary>
    /// The package is extracted into a fresh folder first, so a package that lacks a required file
    /// leaves the earlier install as it was.
    /// </summary>
    public void ImportZip(string zipPath, ClientProfile profile, string? version, string? packageSha256){
        var target=Path.Combine(Root,profile.Id);
        var fresh=Path.Combine(Root,".import-"+Guid.NewGuid().ToString("N"));
        var old=fresh+".old";
        try{
            ZipFile.ExtractToDirectory(zipPath,fresh);
            foreach(var name in profile.RequiredFiles)
                if(!File.Exists(Path.Combine(fresh,name))) throw new InvalidDataException($"Package is missing {name}.");
            var hashes=Directory.EnumerateFiles(fresh,"*",SearchOption.AllDirectories)
                .ToDictionary(f=>Path.GetRelativePath(fresh,f).Replace('\\','/'),HashFile);
            if(Directory.Exists(target)) Directory.Move(target,old);
            Directory.Move(fresh,target);
            File.WriteAllText(Path.Combine(Root,profile.Id+".json"),JsonSerializer.Serialize(new InstallRecord(profile.Id,target,hashes,version,packageSha256)));
        }
        finally{
            if(Directory.Exists(fresh)) Directory.Delete(fresh,true);
            // The earlier install comes back when the new folder could not take its place.
            if(Directory.Exists(old)){ if(Directory.Exists(target)) Directory.Delete(old,true); else Directory.Move(old,target); }
        }
    }
}
