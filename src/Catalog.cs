/*
 * Static table of shards and client profiles, each profile naming its executable and file list;
 * the lookups map a shard to its profiles.
 */
using System;
using System.Linq;

namespace Talvario.Launcher.Core;

public static class Catalog
{
    public static readonly Shard[] Shards =
    [
        new("pre-t2a", "Pre-T2A / OUO", "uo1998", true),
        new("t2a", "The Second Age", "t2a", false),
        new("des-sanct", "Des Sanct / Renaissance", "renaissance", true),
    ];

    public static readonly ClientProfile OriginalAge = new("uo1998", "Classic 1.25.32", "CLIENT.EXE",
    [
        "CLIENT.EXE", "ANIM.MUL", "ANIM.IDX", "ART.MUL", "ARTIDX.MUL", "GUMPART.MUL", "GUMPIDX.MUL"
    ]);

    public static readonly ClientProfile Renaissance = new("renaissance", "Renaissance (2.0.3b5)", "client.exe",
    [
        "client.exe", "anim.mul", "anim.idx", "animdata.mul", "art.mul", "artidx.mul",
        "gumpart.mul", "gumpidx.mul", "map0.mul", "staidx0.mul", "statics0.mul", "tiledata.mul",
        "texmaps.mul", "texidx.mul", "sound.mul", "soundidx.mul", "hues.mul", "fonts.mul",
        "skills.mul", "skills.idx", "multi.mul", "multi.idx"
    ]);

    /// <summary>
    /// GetProfile searches only this array, so a new profile must be added here too.
    /// </summary>
    public static readonly ClientProfile[] Profiles = [OriginalAge, Renaissance];

    /// <summary>
    /// Keyed on the shard's own Id, not its ProfileId; unlisted shards such as "t2a" get an empty
    /// array.
    /// </summary>
    public static ClientProfile[] CompatibleProfiles(Shard shard) => shard.Id switch
    {
        "pre-t2a" => [OriginalAge],
        "des-sanct" => [Renaissance],
        _ => []
    };

    /// <summary>
    /// Case-insensitive match on ProfileId; with no match, as for "t2a", the result is null, and
    /// the ! only silences the nullable warning.
    /// </summary>
    public static ClientProfile GetProfile(Shard shard)
        => Profiles.FirstOrDefault(p => string.Equals(p.Id, shard.ProfileId, StringComparison.OrdinalIgnoreCase))!;
}
