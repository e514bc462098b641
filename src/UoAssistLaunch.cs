/*
 * Prepares UOAssist to start alongside a game client on Windows. PrepareLaunch calls
 * UoAssistPackage.EnsureAssistantClosed, applies a one-time cloth-stacking default through
 * IUoAssistSettingsStore, then points the assistant's loader at the client executable.
 * UoAssistLaunchPlan.Create validates the profile and client folder and returns the folders,
 * executable and arguments to start.
 */
namespace Talvario.Launcher.Core;

public record Shard(string Id, string Name, string ProfileId, bool Enabled);

public static class UoAssistDefaults
{
    public const string GlobalsPath = @"Software\Tugsoft\UOAssist\Globals";
    public const string LauncherPath = @"Software\ZalreRio\UOAssist";
    private const string Marker = "StackClothDefaultsVersion";

    // Turns off UOAssist's automatic cloth stacking once, remembering the previous value.
    public static bool Apply(IUoAssistSettingsStore settings)
    {
        // A stored int of 1 or more means defaults were already applied, so Apply returns false
        // without touching StackCloth.
        if (settings.ReadLauncher(Marker) is int v && v >= 1) return false;

        // The old value is saved only when stored as an int; a missing or non-int value leaves
        // PreviousStackCloth unwritten.
        if (settings.ReadGlobal("StackCloth") is int old)
            settings.WriteLauncher("PreviousStackCloth", old);
        settings.WriteGlobal("StackCloth", 0);
        // Reading back confirms the write; the marker is set only after this check, so a failure
        // throws and Apply runs again next launch.
        if (settings.ReadGlobal("StackCloth") is not int current || current != 0)
            throw new InvalidOperationException("Unable to disable automatic cloth stacking.");
        settings.WriteLauncher(Marker, 1);
        return true;
    }

    public static void PrepareLaunch(string clientExecutable)
    {
        // The assistant is closed before any of its registry settings are rewritten.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        UoAssistPackage.EnsureAssistantClosed();
        // Every key is opened through the 32-bit registry view of the current user hive.
        using var currentUser = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.CurrentUser,
            Microsoft.Win32.RegistryView.Registry32);
        using var globals = currentUser.CreateSubKey(GlobalsPath, true)
            ?? throw new InvalidOperationException("Cannot open UOAssist settings.");
        using var launcher = currentUser.CreateSubKey(LauncherPath, true)
            ?? throw new InvalidOperationException("Cannot open launcher assistant settings.");
        Apply(new RegistrySettings(globals, launcher));
        using var loader = currentUser.CreateSubKey(@"Software\Tugsoft\UOAssist", true)
            ?? throw new InvalidOperationException("Cannot configure the UOAssist loader.");
        // The absolute path is stored, so a relative clientExecutable is resolved against the
        // current directory at this point.
        loader.SetValue("FileToLoad", Path.GetFullPath(clientExecutable), Microsoft.Win32.RegistryValueKind.String);
        loader.SetValue("LoadStandard", 0, Microsoft.Win32.RegistryValueKind.DWord);
    }

    // The Windows registry store behind Apply:
    // HKCU\Software\Tugsoft\UOAssist\Globals.StackCloth and
    // HKCU\Software\ZalreRio\UOAssist stack-cloth defaults.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class RegistrySettings(
        Microsoft.Win32.RegistryKey globals,
        Microsoft.Win32.RegistryKey launcher) : IUoAssistSettingsStore
    {
        public object? ReadGlobal(string name) => globals.GetValue(name);
        public void WriteGlobal(string name, int value) => globals.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
        public object? ReadLauncher(string name) => launcher.GetValue(name);
        public void WriteLauncher(string name, int value) => launcher.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
    }
}

public sealed record UoAssistLaunchPlan(
    string ClientFolder,
    string AssistantFolder,
    string AssistantExecutable,
    string WorkingDirectory)
{
    public bool SuppressPatcher { get; init; }

    public string Arguments => SuppressPatcher ? "-NoPatch" : "";

    public static bool Supports(string profileId)
        => Catalog.Profiles.Any(profile => string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));

    public static UoAssistLaunchPlan Create(ClientProfile profile, string clientFolder, string assistantId = "uoassist-1.17.1")
    {
        var assistantOption = AssistantCatalog.Resolve(profile.Id, assistantId);
        // Fails when the profile id is absent from Catalog.Profiles (compared case-insensitively)
        // or the resolved assistant is "none".
        if (!Supports(profile.Id) || assistantOption.Id == "none")
            throw new InvalidOperationException("UOAssist is not configured for this client.");
        var client = Path.GetFullPath(clientFolder);
        if (!File.Exists(Path.Combine(client, profile.Executable)))
            throw new FileNotFoundException("The selected game client is missing.");
        // For uo1998 the assistant files go into the client folder itself; SuppressPatcher checks
        // the requested assistantId for exactly "uoassist", not the resolved id.
        if (profile.Id == "uo1998")
        {
            OriginalAgeAssistantFiles.Prepare(client, assistantOption.Id);
            return new UoAssistLaunchPlan(
                client,
                client,
                Path.Combine(client, "UOAssist.exe"),
                client)
            { SuppressPatcher = assistantId == "uoassist" };
        }
        // Other profiles run UOAssist.exe from the folder UoAssistPackage.Prepare returns, keeping
        // the client folder as working directory.
        var assistant = UoAssistPackage.Prepare(client);
        return new UoAssistLaunchPlan(client, assistant, Path.Combine(assistant, "UOAssist.exe"), client);
    }
}
