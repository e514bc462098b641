namespace Talvario.Launcher.Core.Tests;

public sealed class UoAssistTests : IDisposable
{
    readonly string _client = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    public void Dispose() => Directory.Delete(_client, true);

    sealed class MemoryStore(bool keepsWrites = true) : IUoAssistSettingsStore
    {
        public readonly Dictionary<string, object> Global = new(), Launcher = new();
        public object? ReadGlobal(string name) => Global.GetValueOrDefault(name);
        public void WriteGlobal(string name, int value) { if (keepsWrites) Global[name] = value; }
        public object? ReadLauncher(string name) => Launcher.GetValueOrDefault(name);
        public void WriteLauncher(string name, int value) => Launcher[name] = value;
    }

    [Fact]
    public void ApplyTurnsOffClothStackingOnce()
    {
        var store = new MemoryStore();
        store.Global["StackCloth"] = 1;

        Assert.True(UoAssistDefaults.Apply(store));
        Assert.Equal(0, store.Global["StackCloth"]);
        Assert.Equal(new Dictionary<string, object> { ["PreviousStackCloth"] = 1, ["StackClothDefaultsVersion"] = 1 }, store.Launcher);

        store.Global["StackCloth"] = 1;
        Assert.False(UoAssistDefaults.Apply(store));
        Assert.Equal(1, store.Global["StackCloth"]);
    }

    [Fact]
    public void ApplyWritesNoMarkerWhenStackClothDoesNotReadBackAsZero()
    {
        var store = new MemoryStore(keepsWrites: false);
        store.Global["StackCloth"] = "1";

        Assert.Throws<InvalidOperationException>(() => UoAssistDefaults.Apply(store));
        Assert.Empty(store.Launcher);
    }

    [Fact]
    public void PrepareLaunchNeedsWindows()
    {
        if (!OperatingSystem.IsWindows())
            Assert.Throws<PlatformNotSupportedException>(() => UoAssistDefaults.PrepareLaunch(Path.Combine(_client, "client.exe")));
    }

    [Fact]
    public void CreateRefusesWhatCannotLaunch()
    {
        Assert.Equal("UOAssist is not configured for this client.", Assert.Throws<InvalidOperationException>(
            () => UoAssistLaunchPlan.Create(new ClientProfile("t2a", "T2A", "client.exe", []), _client)).Message);
        Assert.Equal("UOAssist is not configured for this client.", Assert.Throws<InvalidOperationException>(
            () => UoAssistLaunchPlan.Create(Catalog.Renaissance, _client, "none")).Message);
        Assert.Throws<FileNotFoundException>(() => UoAssistLaunchPlan.Create(Catalog.Renaissance, _client));

        File.WriteAllText(Path.Combine(_client, "CLIENT.EXE"), "not the updated client");
        Assert.Equal("UOAssist 1.17.1 requires the updated Classic 1.25.32 Original Age package.",
            Assert.Throws<InvalidOperationException>(() => UoAssistLaunchPlan.Create(Catalog.OriginalAge, _client)).Message);
        Assert.Equal("UOAssist 1.17.1 requires the updated Classic 1.25.32 Original Age package.",
            Assert.Throws<InvalidOperationException>(() => UoAssistLaunchPlan.Create(Catalog.OriginalAge, _client, "")).Message);
        Assert.Throws<InvalidOperationException>(() => OriginalAgeAssistantFiles.Files("uoassist-2"));
    }

    [Fact]
    public void PrepareInstallsTheBundledFilesOrStopsBeforeChangingAnything()
    {
        UoAssistPackage.EnsureAssistantClosed();
        if (typeof(UoAssistPackage).Assembly.GetManifestResourceNames().Any(n => n.StartsWith("Talvario.UOAssist1171.")))
        {
            var folder = UoAssistPackage.Prepare(_client);
            Assert.All(UoAssistPackage.Hashes, file => Assert.True(UoAssistPackage.Matches(Path.Combine(folder, file.Key), file.Value)));
        }
        else
        {
            Assert.Equal("Bundled assistant file is missing.", Assert.Throws<InvalidDataException>(() => UoAssistPackage.Prepare(_client)).Message);
            Assert.Empty(Directory.GetFiles(_client, "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void PrepareRefusesALinkedAssistantsFolder()
    {
        var elsewhere = Directory.CreateDirectory(Path.Combine(_client, "elsewhere")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(_client, "Assistants"), elsewhere);

        Assert.Equal("Assistant installation cannot use a linked directory.",
            Assert.Throws<IOException>(() => UoAssistPackage.Prepare(_client)).Message);
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
    }
}
