/*
 * Declares a window size option and a store that reads and writes integer assistant settings
 * globally or per launcher.
 */
namespace Talvario.Launcher.Core;

public sealed record WindowSizeOption(string Id, string Name);

public interface IUoAssistSettingsStore
{
    object? ReadGlobal(string name);
    void WriteGlobal(string name, int value);
    object? ReadLauncher(string name);
    void WriteLauncher(string name, int value);
}
