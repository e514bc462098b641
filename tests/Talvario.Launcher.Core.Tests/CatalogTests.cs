namespace Talvario.Launcher.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void EachShardMapsToItsProfileAndT2aToNone()
    {
        foreach (var shard in Catalog.Shards)
            Assert.Equal(Catalog.CompatibleProfiles(shard).SingleOrDefault(), Catalog.GetProfile(shard));
        Assert.Same(Catalog.OriginalAge, Catalog.GetProfile(Catalog.Shards.Single(s => s.Id == "pre-t2a")));
        Assert.Same(Catalog.Renaissance, Catalog.GetProfile(Catalog.Shards.Single(s => s.Id == "des-sanct")));
        Assert.Null(Catalog.GetProfile(Catalog.Shards.Single(s => s.Id == "t2a")));
        Assert.Same(Catalog.OriginalAge, Catalog.GetProfile(new Shard("x", "x", "UO1998", true)));
    }

    [Theory]
    [InlineData("uo1998", "none,uoassist,uoassist-1.17.1")]
    [InlineData("renaissance", "none,uoassist-1.17.1")]
    [InlineData("t2a", "none")]
    public void ForProfileOffersNoneFirst(string profileId, string ids)
        => Assert.Equal(ids, string.Join(",", AssistantCatalog.ForProfile(profileId).Select(a => a.Id)));

    [Theory]
    [InlineData("t2a", "uoassist-1.17.1", "none")]
    [InlineData("uo1998", "none", "none")]
    [InlineData("uo1998", "uoassist", "uoassist")]
    [InlineData("RENAISSANCE", "uoassist", "uoassist-1.17.1")]
    [InlineData("renaissance", "", "uoassist-1.17.1")]
    [InlineData("renaissance", "other", "none")]
    public void ResolveFallsBackByTheRules(string profileId, string savedId, string expected)
        => Assert.Equal(expected, AssistantCatalog.Resolve(profileId, savedId).Id);
}
