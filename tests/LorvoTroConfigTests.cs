/*
 * Checks that LorvoTroConfig.Load fills a fresh KeePass custom config with defaults, and that
 * values saved to it come back unchanged.
 */
using KeePass.App.Configuration;
using TordaNor;
using Xunit;

public class LorvoTroConfigTests
{
    [Fact]
    public void LoadWritesDefaultsOnceAndKeepsDetailId()
    {
        var cfg = new AceCustomConfig();
        var first = LorvoTroConfig.Load(cfg);

        Assert.Equal("KeePass Database", cfg.GetString("TordaNor.AppName", null));
        Assert.Equal(first.AppId, cfg.GetString("TordaNor.AppId", null));
        Assert.Matches("^\\{[0-9a-f-]{36}\\}$", first.DetailId);
        // A second Load on the same config keeps the braced GUID, so it is read back rather than
        // made anew.
        Assert.Equal(first.DetailId, LorvoTroConfig.Load(cfg).DetailId);
    }

    [Fact]
    public void SaveThenLoadGivesTheValuesBack()
    {
        var cfg = new AceCustomConfig();
        var c = LorvoTroConfig.Load(cfg);
        c.LastDocId = "42";
        c.LastTempPath = "/tmp/ccdms/42/db.kdbx";
        c.LastOpenedFromEcm = true;
        c.RecentEcm = "42|db.kdbx\n";
        c.Save(cfg);

        var back = LorvoTroConfig.Load(cfg);
        Assert.Equal("42", back.LastDocId);
        Assert.Equal("/tmp/ccdms/42/db.kdbx", back.LastTempPath);
        Assert.True(back.LastOpenedFromEcm);
        Assert.Equal("42|db.kdbx\n", back.RecentEcm);
        Assert.Equal(c.DetailId, back.DetailId);
    }
}
