/*
 * Sets up a classic client's window scaling and chooses the window size. Prepare does nothing
 * unless the scaling marker file exists. When it does, EnsureDisplay upgrades ddraw.dll first,
 * then both binaries are hash-checked. Finally, ddraw.ini gets a launcher-owned [CLIENT] section
 * with the chosen size.
 */
using System;
using System.IO;
using System.Linq;

namespace Talvario.Launcher.Core;

public static class OriginalAgeWindowSize
{
    public static readonly WindowSizeOption[] Options = new[]{
        new WindowSizeOption("640x480","640 × 480"),
        new WindowSizeOption("1024x768","1024 × 768"),
        new WindowSizeOption("fit-4x3","Largest 4:3 — sharp pixels")};
    /// <summary>
    /// A null or unknown id falls back to Options[2], "fit-4x3".
    /// </summary>
    public static WindowSizeOption Resolve(string? id)=>Options.FirstOrDefault(x=>x.Id==id)??Options[2];
    public static bool IsInstalled(string folder)=>File.Exists(Path.Combine(folder,"talvario-window-scaling.json"));
    public static void ValidateFolderPath(string folder)
    {
        var fullPath=Path.GetFullPath(folder);
        // The sum must stay below 128, so the full path may be at most 110 characters; 111 gives
        // 128 and is rejected.
        if(fullPath.Length+1+16>=128)
            throw new InvalidOperationException("This classic client needs a shorter installation path. Choose the prepared OA client folder, or a short location such as C:\\Talvario\\OriginalAge.");
    }
    public static (int Width,int Height) Dimensions(string? id,int availableWidth,int availableHeight)
    {
        var selected=Resolve(id);
        if(selected.Id=="640x480")return(640,480);
        if(selected.Id=="1024x768")return(1024,768);
        // Uses the largest whole multiple of 640×480. For example, 1920×1080 gives min(3,2)=2, so
        // the result is 1280×960.
        var multiplier=Math.Min(availableWidth/640,availableHeight/480);
        if(multiplier>=1)return(640*multiplier,480*multiplier);
        // If the area is smaller than 640×480, the largest 4:3 size is used instead. For example,
        // 600×400 gives min(150,133)=133, so the result is 532×399; a width under 4 or a height
        // under 3 throws.
        var fitted=Math.Min(availableWidth/4,availableHeight/3);
        if(fitted<1)throw new InvalidOperationException("Unable to determine the display work area.");
        return(fitted*4,fitted*3);
    }
    public static void Prepare(string folder,string? id,int availableWidth,int availableHeight)
    {
        if(!IsInstalled(folder))return;
        EnsureDisplay(folder);
        var expected=new System.Collections.Generic.Dictionary<string,string>{
            ["CLIENT.EXE"]="287952a15a242f5d4115c4c4a25c27782d79982dfd58c70b1db86cc64e0b1c59",
            ["ddraw.dll"]="f4063ae5fc619f5735a91004c7154f70460e7713a3a79c2bc9e51e1d25bd8792"};
        foreach(var file in expected)
        {
            using var stream=File.OpenRead(Path.Combine(folder,file.Key));
            if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(file.Value,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The Original Age scaling files do not match the supported package. Repair this client before launching.");
        }
        var (width,height)=Dimensions(id,availableWidth,availableHeight);
        const string marker="; Talvario launcher window size";
        var iniPath=Path.Combine(folder,"ddraw.ini");
        var text=File.ReadAllText(iniPath);
        // Everything from the marker onward is dropped, so repeated calls replace the launcher
        // section instead of adding another one. Any text placed after the marker is lost.
        var start=text.IndexOf(marker,StringComparison.Ordinal);
        if(start>=0)text=text.Substring(0,start);
        text+=$"\n{marker}\n[CLIENT]\nwidth={width}\nheight={height}\nwindowed=true\nfullscreen=false\nmaintas=true\nresizable=true\ndevmode=true\nsavesettings=0\n";
        var temporary=iniPath+".launcher.tmp";
        // The new file is written to a temporary file and then moved over ddraw.ini. The finally
        // block removes the temporary file if the move did not happen.
        try{File.WriteAllText(temporary,text);File.Move(temporary,iniPath,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Handles three cases. If ddraw.dll already has the target hash, nothing is done. If it has
    /// the one known older hash, it is replaced from Display/ddraw.dll, but only when that bundled
    /// copy has the target hash. Any other hash throws.
    /// </summary>
    static void EnsureDisplay(string folder)
    {
        string Hash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant();}
        var live=Path.Combine(folder,"ddraw.dll");
        var liveHash=Hash(live);
        if(liveHash=="f4063ae5fc619f5735a91004c7154f70460e7713a3a79c2bc9e51e1d25bd8792")return;
        if(liveHash!="dc0c039faf3ada18c42bb168ddee609dac39eb3d632ff505023594a9e393beb5")
            throw new InvalidDataException("The display wrapper does not match the supported Original Age package.");
        var bundled=Path.Combine(folder,"Display","ddraw.dll");
        if(!File.Exists(bundled)||Hash(bundled)!="f4063ae5fc619f5735a91004c7154f70460e7713a3a79c2bc9e51e1d25bd8792")
            throw new InvalidDataException("Install the Original Age display update before launching with this launcher.");
        try
        {
            // The catch also wraps IOExceptions from the copy and move, so those failures are
            // reported as "close the game" too.
            using(File.Open(live,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
            var temporary=live+".launcher-stage";
            try{File.Copy(bundled,temporary,true);File.Move(temporary,live,true);}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        catch(IOException x){throw new IOException("Close the game before applying the Original Age display update.",x);}
    }
}
