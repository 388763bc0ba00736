/*
 * Checks that initializing the plug-in keeps the remembered ECM document in the KeePass config.
 * The host used here has that config as its only real member.
 */
using System;
using System.Resources;
using KeePass.App.Configuration;
using KeePass.DataExchange;
using KeePass.Ecas;
using KeePass.Forms;
using KeePass.Plugins;
using KeePass.UI;
using KeePass.Util;
using KeePassLib;
using KeePassLib.Cryptography.Cipher;
using KeePassLib.Cryptography.PasswordGenerator;
using KeePassLib.Keys;
using TordaNor;
using Xunit;

public class TordaNorExtTests
{
    [Fact]
    public void InitializeKeepsTheLastEcmDocumentForStartUp()
    {
        var cfg = new AceCustomConfig();
        var c = LorvoTroConfig.Load(cfg);
        c.LastDocId = "42";
        c.LastTempPath = "/tmp/ccdms/42/db.kdbx";
        c.LastOpenedFromEcm = true;
        c.Save(cfg);

        // There is no main window here, so Initialize stops where it hooks its events.
        try { new TordaNorExt().Initialize(new Host(cfg)); }
        catch (NullReferenceException) { }

        // Loading again reads whatever Initialize left in the config up to the point where it
        // stopped.
        var back = LorvoTroConfig.Load(cfg);
        Assert.Equal("42", back.LastDocId);
        Assert.Equal("/tmp/ccdms/42/db.kdbx", back.LastTempPath);
        Assert.True(back.LastOpenedFromEcm);
    }

    /// <summary>
    /// Every member except CustomConfig gives null, so anything Initialize needs beyond the config
    /// is missing.
    /// </summary>
    private sealed class Host : IPluginHost
    {
        private readonly AceCustomConfig _cfg;
        public Host(AceCustomConfig cfg) { _cfg = cfg; }
        public AceCustomConfig CustomConfig { get { return _cfg; } }
        public MainForm MainWindow { get { return null; } }
        public PwDatabase Database { get { return null; } }
        public CommandLineArgs CommandLineArgs { get { return null; } }
        public CipherPool CipherPool { get { return null; } }
        public KeyProviderPool KeyProviderPool { get { return null; } }
        public KeyValidatorPool KeyValidatorPool { get { return null; } }
        public FileFormatPool FileFormatPool { get { return null; } }
        public TempFilesPool TempFilesPool { get { return null; } }
        public EcasPool EcasPool { get { return null; } }
        public EcasTriggerSystem TriggerSystem { get { return null; } }
        public CustomPwGeneratorPool PwGeneratorPool { get { return null; } }
        public ColumnProviderPool ColumnProviderPool { get { return null; } }
        public ResourceManager Resources { get { return null; } }
    }
}
