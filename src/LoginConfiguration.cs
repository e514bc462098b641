using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvario.Launcher.Core;

/// <summary>Repairs the login server entry in a client's login configuration.</summary>
public static class LoginConfiguration
{
    /// <summary>Changes the old endpoint only when it is the complete known value.
    /// A modified endpoint supplied by a player or server operator is left unchanged.</summary>
    public static bool RepairKnownAddress(string clientFolder)
    {
        var file = Path.Combine(Path.GetFullPath(clientFolder), "login.cfg");
        if (!File.Exists(file)) return false;
        var attributes = File.GetAttributes(file);
        // Moving the temp file over a link would replace the link itself rather than its target,
        // so linked files are refused.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Cannot repair a linked login configuration.");

        // Latin-1 maps every byte to one character and back, so bytes outside the edited text
        // survive unchanged whatever encoding the file really uses.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(file));
        var patched = Regex.Replace(text,
            @"^([ \t]*LoginServer[ \t]*=[ \t]*)login\.shard(?=[ \t]*,)",
            "${1}login.shard.example",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Convert the exact old server default. An unknown custom endpoint remains
        // untouched so hosted shards do not have their login port rewritten.
        patched = Regex.Replace(patched,
            @"^([ \t]*LoginServer[ \t]*=[ \t]*)login\.oldshard\.example[ \t]*,[ \t]*5000([ \t]*)(?=\r?$)",
            "${1}login.shard.example,2593${2}",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // With no match, the file is never rewritten.
        if (text == patched) return false;

        var temp = file + ".launcher-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails instead of overwriting an existing file of the same name.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var data = Encoding.Latin1.GetBytes(patched);
                output.Write(data);
            }
            // Replacing a read-only destination fails, so that flag is cleared first.
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Move(temp, file, overwrite: true);
            return true;
        }
        finally
        {
            // Restores the original attributes, including read-only, whether or not the move
            // succeeded.
            if (File.Exists(file)) File.SetAttributes(file, attributes);
            // The temp file still exists here only if the move did not happen.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
