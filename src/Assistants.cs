/*
 * Builds the assistant options offered for each client profile and maps a saved assistant id back
 * to one of them.
 */
namespace Talvario.Launcher.Core;

public sealed record AssistantOption(string Id, string Name);

public static class AssistantCatalog
{
    public static readonly AssistantOption None = new("none", "None");
    private static readonly AssistantOption Original = new("uoassist", "UOAssist 1.9.1");
    private static readonly AssistantOption Current = new("uoassist-1.17.1", "UOAssist 1.17.1");
    public static AssistantOption[] ForProfile(string profileId)
        => profileId == "uo1998" ? [None, Original, Current]
        : UoAssistLaunchPlan.Supports(profileId) ? [None, Current] : [None];
    public const string CurrentId = "uoassist-1.17.1";
    /// <summary>
    /// An unsupported profile or a saved "none" gives None; "uoassist" stays Original only on
    /// uo1998, and elsewhere it becomes Current, like an empty id; any other id gives None.
    /// </summary>
    public static AssistantOption Resolve(string profileId, string savedId)
        => !UoAssistLaunchPlan.Supports(profileId) || savedId == None.Id ? None
        : profileId == "uo1998" && savedId == Original.Id ? Original
        : string.IsNullOrEmpty(savedId) || savedId is "uoassist" or CurrentId ? Current
        : None;
}
