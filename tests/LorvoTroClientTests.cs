using System;
using System.IO;
using AppClient;
using TordaNor;
using Xunit;

// LorvoTroClient against the ECM client stand-in, created by ProgId as the plug-in creates it.
public class LorvoTroClientTests : IDisposable
{
    private readonly string _store = Path.Combine(Path.GetTempPath(), "lorvotro-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This title is unique to each test instance so that Dispose can find this test's temp copies.
    /// Ids restart at 1 in every fresh store, so the ccdms/&lt;id&gt; folders are shared between
    /// tests.
    /// </summary>
    private readonly string _title = Guid.NewGuid().ToString("N") + ".kdbx";
    private readonly LorvoTroClient _client = new LorvoTroClient(LorvoTroConfig.Load(null));

    public LorvoTroClientTests()
    {
        Environment.SetEnvironmentVariable("LORVOTRO_STORE", _store);
    }

    public void Dispose()
    {
        if (Directory.Exists(_store)) Directory.Delete(_store, true);
        // Temp copies sit at ccdms/<id>/<title>, outside the store. They are therefore matched by
        // the unique title in every id folder and deleted one by one.
        if (Directory.Exists(Store.TempRoot))
            foreach (string temp in Directory.GetFiles(Store.TempRoot, _title, SearchOption.AllDirectories))
                File.Delete(temp);
    }

    private string AddDocument(string content)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, content);
        // In a fresh store the first document gets id 1, the highest id plus one. The slash in the
        // folder name becomes a backslash in Location, which the last test checks.
        return Store.Add(file, _title, "IT/Passwords").Id;
    }

    [Fact]
    public void CheckedOutDocumentIsSavedAndCheckedInByIdThenRefused()
    {
        string id = AddDocument("v1");
        Assert.True(_client.CheckOutDocument(id));
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "v2");

        string error;
        Assert.True(_client.SaveDocByDocId(id, file, true, out error));
        Assert.Equal("v2", File.ReadAllText(Store.Find(id).ContentPath));

        Assert.False(_client.SaveDocByDocId(id, file, false, out error));
        Assert.Contains("Document was not checked in", error);
        Assert.False(_client.SaveDocByDocId("99", file, false, out error));
        Assert.Equal("Unknown document: 99", error);
    }

    [Fact]
    public void CheckOutAndCheckInFailuresThrowTheClientsNumberAndText()
    {
        string id = AddDocument("v1");
        Assert.True(_client.CheckOutDocument(id));
        Assert.Equal("2: Document is already checked out.",
            Assert.Throws<InvalidOperationException>(() => _client.CheckOutDocument(id)).Message);
        Assert.True(_client.CheckInDocument(id));
        Assert.Equal("2: Document is not checked out.",
            Assert.Throws<InvalidOperationException>(() => _client.CheckInDocument(id)).Message);
        Assert.Equal("1: Unknown document: 99",
            Assert.Throws<InvalidOperationException>(() => _client.CheckOutDocument("99")).Message);
    }

    [Fact]
    public void GetDocumentWithNothingChosenThrows()
    {
        Assert.Equal("No database stored in CC ECM.",
            Assert.Throws<InvalidOperationException>(() => _client.GetDocument()).Message);
    }

    [Fact]
    public void DocumentIsFoundByItsTempFileWithReadOnlyWhenNotCheckedOut()
    {
        string id = AddDocument("v1");
        // CopyToTemp records the temp path in the meta file, and lookup by file name searches that
        // recorded path.
        string temp = Store.CopyToTemp(Store.Find(id));
        string docId;
        bool readOnly;

        Assert.True(_client.TryGetDocIdByFileName(temp, out docId, out readOnly));
        Assert.Equal(id, docId);
        Assert.True(readOnly);

        _client.CheckOutDocument(id);
        // A bare name is matched against the file name of each temp path. After check-out, the
        // flag reads as not read-only.
        Assert.True(_client.TryGetDocIdByFileName(_title, out docId, out readOnly));
        Assert.Equal(id, docId);
        Assert.False(readOnly);

        // A full path is compared with the whole temp path, so a file of the same name stored
        // elsewhere finds nothing.
        Assert.False(_client.TryGetDocIdByFileName(Path.Combine(_store, "other.kdbx"), out docId, out readOnly));
        string location;
        Assert.True(_client.TryGetDocLocationAndTitle(id, out location));
        Assert.Equal("IT\\Passwords\\" + _title, location);
    }
}
