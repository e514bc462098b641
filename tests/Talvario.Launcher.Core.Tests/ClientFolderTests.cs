using System.Text;

namespace Talvario.Launcher.Core.Tests;

public sealed class ClientFolderTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    string LoginCfg => Path.Combine(_folder, "login.cfg");

    [Fact]
    public void RepairRewritesBothKnownEndpointsAndKeepsEveryOtherByte()
    {
        File.WriteAllBytes(LoginCfg, Encoding.Latin1.GetBytes(
            "; caf\u00e9\r\nLoginServer=login.shard,7775\r\n  loginserver = login.oldshard.example, 5000 \r\nLoginServer=login.oldshard.example,5001\n"));

        Assert.True(LoginConfiguration.RepairKnownAddress(_folder));
        Assert.Equal(Encoding.Latin1.GetBytes(
            "; caf\u00e9\r\nLoginServer=login.shard.example,7775\r\n  loginserver = login.shard.example,2593 \r\nLoginServer=login.oldshard.example,5001\n"),
            File.ReadAllBytes(LoginCfg));
        Assert.Equal([LoginCfg], Directory.GetFiles(_folder));
    }

    [Fact]
    public void RepairReturnsFalseWithNothingToChange()
    {
        Assert.False(LoginConfiguration.RepairKnownAddress(_folder));
        File.WriteAllText(LoginCfg, "LoginServer=my.shard,2593\r\nLoginServer=login.shard.example,2593\r\n");
        var written = File.GetLastWriteTimeUtc(LoginCfg);

        Assert.False(LoginConfiguration.RepairKnownAddress(_folder));
        Assert.Equal(written, File.GetLastWriteTimeUtc(LoginCfg));
    }

    [Theory]
    [InlineData("640x480", 1920, 1080, 640, 480)]
    [InlineData("1024x768", 800, 600, 1024, 768)]
    [InlineData("fit-4x3", 1920, 1040, 1280, 960)]
    [InlineData("unknown", 600, 400, 532, 399)]
    public void DimensionsFollowTheSelectedSize(string id, int availableWidth, int availableHeight, int width, int height)
        => Assert.Equal((width, height), OriginalAgeWindowSize.Dimensions(id, availableWidth, availableHeight));

    [Fact]
    public void WindowSizeRulesRefuseWhatCannotWork()
    {
        Assert.Equal("fit-4x3", OriginalAgeWindowSize.Resolve(null).Id);
        Assert.Throws<InvalidOperationException>(() => OriginalAgeWindowSize.Dimensions(null, 3, 2));
        OriginalAgeWindowSize.ValidateFolderPath("/" + new string('a', 109));
        Assert.Throws<InvalidOperationException>(() => OriginalAgeWindowSize.ValidateFolderPath("/" + new string('a', 110)));
    }

    [Fact]
    public void PrepareLeavesUnmarkedClientsAloneAndRefusesAnUnknownWrapper()
    {
        File.WriteAllText(Path.Combine(_folder, "ddraw.dll"), "unknown wrapper");
        File.WriteAllText(Path.Combine(_folder, "ddraw.ini"), "[ddraw]\n");

        OriginalAgeWindowSize.Prepare(_folder, "640x480", 1920, 1080);
        Assert.Equal("[ddraw]\n", File.ReadAllText(Path.Combine(_folder, "ddraw.ini")));

        File.WriteAllText(Path.Combine(_folder, "talvario-window-scaling.json"), "{}");
        var error = Assert.Throws<InvalidDataException>(() => OriginalAgeWindowSize.Prepare(_folder, "640x480", 1920, 1080));
        Assert.Equal("The display wrapper does not match the supported Original Age package.", error.Message);
        Assert.Equal("[ddraw]\n", File.ReadAllText(Path.Combine(_folder, "ddraw.ini")));
    }
}
