/*
 * Writes each feed to a temp file and hands its file URI to the plug-in's private
 * TryGetUpdateInfo. It then reads the fields of the result by reflection, because the tests
 * receive the result only as an object.
 */
using System;
using System.IO;
using System.Reflection;
using TordaNor;
using Xunit;

// The update check's rules, through the plug-in's own private methods.
public class UpdateFeedTests
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    private readonly TordaNorExt _plugin = new TordaNorExt();

    private bool TryGetUpdateInfo(string feed, out object info)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, feed);
        // A file URI lets the feed be read without network access. Invoke writes the out value
        // back into args[1].
        var args = new object[] { new Uri(file).AbsoluteUri, null };
        bool found = (bool)typeof(TordaNorExt).GetMethod("TryGetUpdateInfo", Private).Invoke(_plugin, args);
        info = args[1];
        return found;
    }

    private static object Field(object info, string name)
    {
        return info.GetType().GetField(name).GetValue(info);
    }

    [Fact]
    public void FeedGivesTheVersionOfThePluginsOwnTitleOnly()
    {
        object info;
        // The first line is the download URL. Of the name:version lines, only the plug-in's own
        // title counts, so the second feed, which lists only another plug-in, gives false.
        Assert.True(TryGetUpdateInfo(
            "https://example.test/TordaNor.zip\n:\nOther Plugin:9.0\nCC ECM KeePass-Plugin:1.2.3\n:\n", out info));
        Assert.Equal(new Version(1, 2, 3), Field(info, "Version"));
        Assert.Equal("https://example.test/TordaNor.zip", Field(info, "DownloadUrl"));

        Assert.False(TryGetUpdateInfo("https://example.test/TordaNor.zip\n:\nOther Plugin:9.0\n:\n", out info));
    }

    [Fact]
    public void DownloadOverPlainHttpIsRefused()
    {
        object info;
        // The parse result is not checked here; the HTTPS rule is expected at download, whose
        // second argument receives the error text.
        TryGetUpdateInfo("http://example.test/TordaNor.zip\n:\nCC ECM KeePass-Plugin:1.2.3\n:\n", out info);
        var args = new object[] { info, null };
        Assert.False((bool)typeof(TordaNorExt).GetMethod("DownloadAndInstallUpdate", Private).Invoke(_plugin, args));
        Assert.Equal("Download-URL muss HTTPS verwenden.", args[1]);
    }
}
