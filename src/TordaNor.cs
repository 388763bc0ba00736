/*
 * Reads and writes plugin settings kept in a KeePass custom configuration, and defines a small
 * holder for a source path, document title and document id. Load reads every setting with a
 * fallback default. It immediately writes back the application id and name, and a newly generated
 * detail id when none is stored. Save writes all properties back. Only the last-document fields
 * have public setters, so those are the values a caller changes between Load and Save.
 */
using System;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using KeePass.Plugins;
using KeePass.Forms;
using KeePass.Util.Spr;
using KeePass.App.Configuration;
using KeePass.App;
using KeePass.Util;

namespace TordaNor
{
    // --------------------------------------------------------------------
    // Small helper object for "Get"
    // --------------------------------------------------------------------
    internal sealed class LorvoTroGetResult
    {
        public string SourcePath { get; private set; }
        public string DocTitle { get; private set; }
        public string DocId { get; private set; }

        /// <summary>
        /// Stores the three values exactly as passed, with no null checks; the private setters keep
        /// them fixed after construction.
        /// </summary>
        public LorvoTroGetResult(string sourcePath, string docTitle, string docId)
        {
            SourcePath = sourcePath;
            DocTitle = docTitle;
            DocId = docId;
        }
    }

    /// <summary>
    /// Every key is stored under the "TordaNor." prefix; renaming a key orphans values saved
    /// earlier.
    /// </summary>
    internal sealed class LorvoTroConfig
    {
        private const string KeyPrefix = "TordaNor.";
        
        public string AppId { get; private set; }
        public string AppName { get; private set; }
        public string DetailId { get; private set; }
        public string DetailName { get; private set; }
        
        public bool IsGlobal { get; private set; }
        public bool Global { get; private set; }
        public bool AllUsers { get; private set; }
        public bool AutoOpen { get; private set; }
        
        public string FolderId { get; private set; }
        /// <summary>
        /// These four setters are public, unlike the others, so callers can record the most recent
        /// document before calling Save.
        /// </summary>
        public string LastDocId { get; set; }
        public string LastTempPath { get; set; }
        public bool LastOpenedFromEcm { get; set; }
        public string RecentEcm { get; set; }
        
        /// <summary>
        /// Each read pairs ?. with ??, so a null cfg still yields a fully populated object holding
        /// only defaults, and nothing is persisted.
        /// </summary>
        public static LorvoTroConfig Load(AceCustomConfig cfg)
        {
            var c = new LorvoTroConfig();
            c.AppId = cfg?.GetString(KeyPrefix + "AppId", "{358022B0-81B5-40A1-B8B8-B9E5888247A5}") ?? "{358022B0-81B5-40A1-B8B8-B9E5888247A5}";
            c.AppName = cfg?.GetString(KeyPrefix + "AppName", "KeePass Database") ?? "KeePass Database";
            c.DetailId = cfg?.GetString(KeyPrefix + "DetailId", "") ?? "";
            c.DetailName = cfg?.GetString(KeyPrefix + "DetailName", "") ?? "";
            c.IsGlobal = cfg?.GetBool(KeyPrefix + "IsGlobal", false) ?? false;
            c.Global = cfg?.GetBool(KeyPrefix + "Global", true) ?? true;
            c.AllUsers = cfg?.GetBool(KeyPrefix + "AllUsers", false) ?? false;
            c.AutoOpen = cfg?.GetBool(KeyPrefix + "AutoOpen", false) ?? false;
            c.FolderId = cfg?.GetString(KeyPrefix + "FolderId", "") ?? "";
            c.LastDocId = cfg?.GetString(KeyPrefix + "LastDocId", "") ?? "";
            c.LastTempPath = cfg?.GetString(KeyPrefix + "LastTempPath", "") ?? "";
            c.LastOpenedFromEcm = cfg?.GetBool(KeyPrefix + "LastOpenedFromEcm", false) ?? false;
            c.RecentEcm = cfg?.GetString(KeyPrefix + "RecentEcm", "") ?? "";
            
            // Persist defaults if missing
            if (cfg != null)
            {
                // Written unconditionally, so the first Load stores the defaults even if Save is
                // never called.
                cfg.SetString(KeyPrefix + "AppId", c.AppId);
                cfg.SetString(KeyPrefix + "AppName", c.AppName);
                // An empty stored value counts as missing, so a blank DetailId is replaced rather
                // than kept; with a null cfg this block is skipped and DetailId stays empty.
                if (string.IsNullOrEmpty(c.DetailId))
                {
                    // The "B" format yields a 38-character braced, hyphenated GUID, saved at once
                    // so later loads reuse the same id.
                    c.DetailId = System.Guid.NewGuid().ToString("B");
                    cfg.SetString(KeyPrefix + "DetailId", c.DetailId);
                }
            }
            
            return c;
        }
        
        public void Save(AceCustomConfig cfg)
        {
            // With no configuration object, Save silently does nothing.
            if (cfg == null) return;
            cfg.SetString(KeyPrefix + "AppId", AppId);
            cfg.SetString(KeyPrefix + "AppName", AppName);
            // Unlike the other string settings, the three id and name values get no "" fallback
            // here and are written exactly as held.
            cfg.SetString(KeyPrefix + "DetailId", DetailId);
            cfg.SetString(KeyPrefix + "DetailName", DetailName ?? "");
            cfg.SetBool(KeyPrefix + "IsGlobal", IsGlobal);
            cfg.SetBool(KeyPrefix + "Global", Global);
            cfg.SetBool(KeyPrefix + "AllUsers", AllUsers);
            cfg.SetBool(KeyPrefix + "AutoOpen", AutoOpen);
            cfg.SetString(KeyPrefix + "FolderId", FolderId ?? "");
            cfg.SetString(KeyPrefix + "LastDocId", LastDocId ?? "");
            cfg.SetString(KeyPrefix + "LastTempPath", LastTempPath ?? "");
            cfg.SetBool(KeyPrefix + "LastOpenedFromEcm", LastOpenedFromEcm);
            cfg.SetString(KeyPrefix + "RecentEcm", RecentEcm ?? "");
        }
    }
}
