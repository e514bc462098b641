/*
 * Installs a chosen UOAssist version into a client folder by copying hash-checked files from an
 * Assistants subfolder over the live copies. Prepare returns early when every live file already
 * matches its expected hash. Otherwise it checks the source files and makes sure no target is held
 * open. It then stages a copy and a backup for each file and moves the staged copies into place,
 * restoring backups in reverse order if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talvario.Launcher.Core;

public record ClientProfile(string Id, string Name, string Executable, string[] RequiredFiles);
/// <summary>
/// Version and PackageSha256 default to null when omitted.
/// </summary>
public record InstallRecord(string ProfileId, string Folder, Dictionary<string,string> Hashes, string? Version = null, string? PackageSha256 = null);

public static class OriginalAgeAssistantFiles
{
    /// <summary>
    /// Files lists each file name with its expected SHA-256; Prepare treats a file as current only when
    /// its hash matches.
    /// Any id other than the two listed throws, so callers must pass a supported id before Prepare
    /// does anything.
    /// </summary>
    public static Dictionary<string,string> Files(string id) => id switch {
        "uoassist" => new(){
            ["UOAssist.exe"]="e92c2cb60af1a1e9b22187dafd7ebb418bd9e0b5aa3b1b196918a136c6ea97ca",
            ["UOAssist.dll"]="47769ca3951127fc3ed0f623828e88415c84759a23ddbea22e5352924a593b68"},
        "uoassist-1.17.1" => new(){
            ["UOAssist.exe"]="d9ecc5814b1e19cbb203b7c2cd64f1c4fdd6ea78c9290f2d6041ec12964658a0",
            ["UOAssist.dll"]="65fd0a4c5c241aaf8d17597d071f618c25694d05ec59fee9b94659ce68a93bee",
            ["UpdateAce.dll"]="12e91d66dc7ffcd55049ed35ee584f208e211d6b96f9f55ee395efeb48cc497f"},
        _ => throw new InvalidOperationException("Unsupported Original Age assistant.")
    };

    /// <summary>
    /// Returns false for a missing file. Convert.ToHexString gives uppercase hex, so the comparison
    /// ignores case.
    /// </summary>
    static bool Matches(string path,string hash){
        if(!File.Exists(path)) return false;
        using var f=File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).Equals(hash,StringComparison.OrdinalIgnoreCase);
    }

    public static void Prepare(string folder,string id){
        var files=Files(id);
        // Version 1.17.1 needs the window-scaling marker file and a CLIENT.EXE with the same hash
        // that OriginalAgeWindowSize.Prepare checks.
        if(id=="uoassist-1.17.1" && (!OriginalAgeWindowSize.IsInstalled(folder)||
            !Matches(Path.Combine(folder,"CLIENT.EXE"),"287952a15a242f5d4115c4c4a25c27782d79982dfd58c70b1db86cc64e0b1c59")))
            throw new InvalidOperationException("UOAssist 1.17.1 requires the updated Classic 1.25.32 Original Age package.");
        if(files.All(x=>Matches(Path.Combine(folder,x.Key),x.Value))) return;
        // Any id other than "uoassist" must be "uoassist-1.17.1" here, because Files has already
        // thrown for anything else.
        var package=id=="uoassist"?"UOAssist-1.9.1":"UOAssist-1.17.1";
        var source=Path.Combine(folder,"Assistants",package);
        UoAssistPackage.PrepareFiles(folder,package,files,id=="uoassist"?"Talvario.OriginalAge191.":"Talvario.OriginalAge117.");
        // All source files are checked before any target is touched, so a bad package leaves the
        // folder unchanged.
        foreach(var file in files){
            var sourceFile=Path.Combine(source,file.Key);
            if(!Matches(sourceFile,file.Value))
                throw new InvalidDataException("The selected assistant package is missing or does not match the tested files. Install the Original Age assistant update.");
        }
        try{
            foreach(var name in files.Keys){
                var target=Path.Combine(folder,name);
                // The exclusive open fails while another process holds the file, which turns into
                // the "close the game" message before any copy happens.
                if(File.Exists(target))using(File.Open(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
            }
        }catch(IOException x){throw new IOException("Close the game and UOAssist before switching assistant versions.",x);}
        var replacements=new List<(string Target,string Temp,string Backup,bool Existed)>();
        var completed=new List<(string Target,string Backup,bool Existed)>();
        try{
            foreach(var name in files.Keys){
                var target=Path.Combine(folder,name);
                // A fresh id per file keeps stage and backup names clear of files left behind by
                // earlier runs.
                var rollbackId=".launcher-"+Guid.NewGuid().ToString("N");
                var temporary=target+rollbackId+".stage";
                var backup=target+rollbackId+".backup";
                // Existed is recorded before the copy so that rollback knows whether to restore a
                // backup or delete a new file.
                replacements.Add((target,temporary,backup,File.Exists(target)));
                File.Copy(Path.Combine(source,name),temporary);
                if(File.Exists(target))File.Copy(target,backup);
            }
            foreach(var item in replacements){
                File.Move(item.Temp,item.Target,true);
                completed.Add((item.Target,item.Backup,item.Existed));
            }
        }catch{
            // Undoes only the moves that finished, newest first, then rethrows the original
            // exception.
            foreach(var item in completed.AsEnumerable().Reverse()){
                if(item.Existed)File.Move(item.Backup,item.Target,true);else File.Delete(item.Target);
            }
            throw;
        }finally{
            foreach(var item in replacements){
                if(File.Exists(item.Temp))File.Delete(item.Temp);
                // A backup is deleted after full success, or when its target was never replaced. A
                // backup of a replaced target survives a failed run if the rollback did not move
                // it back.
                if(File.Exists(item.Backup)&&File.Exists(item.Target)&&
                    (completed.Count==replacements.Count||!completed.Any(x=>x.Target==item.Target)))File.Delete(item.Backup);
            }
        }
    }
}
