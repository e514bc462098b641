/*
 * Installs bundled assistant files into an Assistants subfolder of a client folder and checks each
 * one against its SHA-256 hash. Prepare passes this package's hashes and resource prefix to
 * PrepareFiles. PrepareFiles uses Matches to return early when the installed copy is already
 * correct, and again to verify staged copies. Linked files and directories are refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Talvario.Launcher.Core;

public static class UoAssistPackage
{
    /// <summary>
    /// Maps each file name to its expected hex SHA-256 and ignores case in lookups. Each key is
    /// also the resource name suffix in PrepareFiles.
    /// </summary>
    public static IReadOnlyDictionary<string,string> Hashes { get; } = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
    {
        ["UOAssist.exe"]="90d001e65216d77a533950385c71eb25e083f652145ee19c2371006d678121ac",
        ["UOAssist.dll"]="66d1e22b9963e7677124c26d29d1e758fd43877ab6176883902dbd06f6ec38ba",
        ["UpdateAce.dll"]="12e91d66dc7ffcd55049ed35ee584f208e211d6b96f9f55ee395efeb48cc497f"
    };
    /// <summary>
    /// Throws if any UOAssist process has not exited, and disposes every returned process handle
    /// either way.
    /// </summary>
    public static void EnsureAssistantClosed() { var running = Process.GetProcessesByName("UOAssist"); try { if (Array.Exists(running, process => !process.HasExited)) throw new InvalidOperationException("Close UOAssist before launching it for another client."); } finally { foreach (var process in running) process.Dispose(); } }
    /// <summary>
    /// A missing file counts as a mismatch rather than an error. A reparse point throws, so no link
    /// is hashed through.
    /// </summary>
    public static bool Matches(string path,string hash) { if (!File.Exists(path)) return false; if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("An assistant file is a linked file."); using var stream=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).Equals(hash,StringComparison.OrdinalIgnoreCase); }
    private static void RejectLink(string path) { if (Directory.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Assistant installation cannot use a linked directory."); }
    public static string Prepare(string clientFolder)=>PrepareFiles(clientFolder,"UOAssist-1.17.1",Hashes,"Talvario.UOAssist1171.");
    /// <summary>
    /// Each existing target is opened with FileShare.None first, so a file in use aborts before
    /// anything changes. Each resource is written to a token-suffixed stage file and verified, and
    /// the old file is copied to a backup. Moves run only after every file has staged. On failure,
    /// moved targets are restored or deleted in reverse order. Stage files are always removed, and
    /// backups only on success.
    /// </summary>
    internal static string PrepareFiles(string clientFolder,string packageName,IReadOnlyDictionary<string,string> hashes,string resourcePrefix) { var assistants=Path.Combine(Path.GetFullPath(clientFolder),"Assistants"); var folder=Path.Combine(assistants,packageName); RejectLink(assistants); RejectLink(folder); if (hashes.All(file=>Matches(Path.Combine(folder,file.Key),file.Value))) return folder; Directory.CreateDirectory(folder); var token=Guid.NewGuid().ToString("N"); var staged=new List<(string Target,string Source,string Backup,bool Existed)>(); var changed=new List<(string Target,string Backup,bool Existed)>(); bool done=false; try { foreach (var file in hashes) { var target=Path.Combine(folder,file.Key); bool existed=File.Exists(target); if (existed) { if ((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0) throw new IOException("Cannot replace a linked assistant file."); using var handle=File.Open(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None); } var source=target+".stage-"+token; var backup=target+".backup-"+token; staged.Add((target,source,backup,existed)); using (var input=typeof(UoAssistPackage).Assembly.GetManifestResourceStream(resourcePrefix+file.Key)??throw new InvalidDataException("Bundled assistant file is missing.")) using (var output=File.Create(source)) input.CopyTo(output); if (!Matches(source,file.Value)) throw new InvalidDataException("Bundled assistant integrity check failed."); if (existed) File.Copy(target,backup); } foreach (var item in staged) { File.Move(item.Source,item.Target,true); changed.Add((item.Target,item.Backup,item.Existed)); } done=true; return folder; } catch { foreach (var item in Enumerable.Reverse(changed)) { if (item.Existed) File.Copy(item.Backup,item.Target,true); else File.Delete(item.Target); } throw; } finally { foreach (var item in staged) { if (File.Exists(item.Source)) File.Delete(item.Source); if (done&&File.Exists(item.Backup)) File.Delete(item.Backup); } } }
}
