/*
 * Links KeePass databases to an external ECM document store. Documents are fetched into local
 * temporary copies, tied to ECM document ids, uploaded when saved, and checked in or discarded
 * when closed. Initialize hooks KeePass window events, and OnFormLoadPost adds the menu entries
 * and toolbar button, starts a background update check and a 400 ms timer that follows the active
 * database, and may reopen the last ECM document. The fields _docId, _tempDbPath, _openedFromEcm,
 * _isReadOnly and _docCheckedOut describe only the active database; they are cached per temp path
 * in _ecmDbStates and copied into LorvoTroConfig so a tab switch or a restart can restore them.
 * Automatic ECM calls on open, save, close and detection run only while the external client
 * process is found, and a COM failure or a missing process switches them off until the user next
 * opens or saves through the plugin's own commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using KeePass.Forms;
using KeePass.Plugins;
using KeePass.UI;
using KeePass.Util;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using KeePassLib.Utility;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace TordaNor
{
    /// <summary>
    /// One instance serves the whole KeePass session, so every event handler below works on the
    /// shared state fields rather than on per-database objects.
    /// </summary>
    public sealed class TordaNorExt : Plugin
    {
        /// <summary>
        /// Upper bound of the recent list: once a 13th distinct document is opened, the oldest
        /// entry at the end of _recentEcm is dropped.
        /// </summary>
        private const int RecentEcmMax = 12;
        /// <summary>
        /// With EcmDetectDelayMs this gives a detection window of about 3 × 1000 ms after the file
        /// opens, with the first lookup one second in.
        /// </summary>
        private const int EcmDetectMaxAttempts = 3;
        private const int EcmDetectDelayMs = 1000;

        /// <summary>
        /// The submenu items built from _recentEcm, kept so RemoveRecentEcmMenuItems can take out
        /// exactly these before a rebuild.
        /// </summary>
        private readonly List<ToolStripItem> _recentEcmItems = new List<ToolStripItem>();
        /// <summary>
        /// Newest entry first; this list is the source for both the submenu and the serialized
        /// RecentEcm config string.
        /// </summary>
        private readonly List<RecentEcmEntry> _recentEcm = new List<RecentEcmEntry>();
        /// <summary>
        /// Keyed by the temp file path string, compared case-insensitively but not normalized, so a
        /// lookup only hits when KeePass reports the same spelling of the path that MarkEcmOpened
        /// stored.
        /// </summary>
        private readonly Dictionary<string, EcmDbState> _ecmDbStates = new Dictionary<string, EcmDbState>(StringComparer.OrdinalIgnoreCase);

        private IPluginHost _host;
        private bool _initialOpenDone;
        /// <summary>
        /// These five fields describe the database KeePass currently shows; ResetEcmState,
        /// ApplyCachedEcmState and MarkEcmOpened are the only places that set all of them together.
        /// </summary>
        private string _tempDbPath;
        private string _docId;
        private bool _openedFromEcm;
        private bool _isReadOnly;
        private bool _docCheckedOut;
        private LorvoTroConfig _config;
        private ToolStripMenuItem _openFromEcmItem;
        private ToolStripMenuItem _saveToEcmItem;
        private ToolStripMenuItem _openRecentEcmMenuItem;
        private bool _menusAdded;
        private Image _menuIcon;
        private Image _toolbarIconActive;
        private Image _toolbarIconInactive;
        private ToolStripButton _toolbarButton;
        private UiLang _lang;
        /// <summary>
        /// Raised only around SaveLocalDatabase, so that plugin-initiated saves do not trigger a
        /// second upload from OnFileSaved.
        /// </summary>
        private bool _suppressOnFileSaved;
        /// <summary>
        /// Paths whose temp copy should be deleted once KeePass reports them closed; only
        /// PrepareEcmTempForClose adds to this set, so a plain KeePass close never deletes a file.
        /// </summary>
        private readonly HashSet<string> _pendingTempCleanupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Timer _ecmDetectTimer;
        private Timer _activeDbTimer;
        /// <summary>
        /// Counts timer ticks for the current detection run and is reset by ScheduleEcmDetect; it
        /// is compared against EcmDetectMaxAttempts.
        /// </summary>
        private int _ecmDetectAttempts;
        private string _ecmDetectPath;
        /// <summary>
        /// Starts empty so that, with no database open, PathsEqual treats "no database" and the
        /// initial value as equal and the monitor does nothing.
        /// </summary>
        private string _activeDbPath = string.Empty;
        /// <summary>
        /// Describes an ECM open that has been requested but whose KeePass FileOpened event has not
        /// arrived yet; a non-empty _pendingOpenDocId marks it as active.
        /// </summary>
        private string _pendingOpenDocId;
        private bool _pendingOpenIsReadOnly;
        private bool _pendingOpenCheckedOut;
        /// <summary>
        /// Once set, every ShouldAllowAutoEcm call returns false until EnableEcmAuto runs on an
        /// explicit user action.
        /// </summary>
        private bool _ecmAutoDisabled;
        private DateTime _ecmAutoDisabledAt;
        private string _ecmAutoDisabledReason;
        /// <summary>
        /// Guards against starting the update check twice, even if FormLoadPost fires more than
        /// once.
        /// </summary>
        private bool _updateCheckStarted;

        /// <summary>
        /// KeePass reads this for its own plugin update check, and StartAutoUpdateCheck downloads
        /// the same file to find a download address.
        /// </summary>
        public override string UpdateUrl
        {
            get { return "https://keepass.cc-egov.de/TordaNor.version"; }
        }

        /// <summary>
        /// Returning false on a null host makes KeePass treat the plugin as not loaded. The config
        /// is loaded first because the recent-file cleanup and the recent list both read it.
        /// </summary>
        public override bool Initialize(IPluginHost host)
        {
            if (host == null) return false;
            _host = host;

            // RemoveKeePassRecentFiles below persists the ECM state only when _initialOpenDone is
            // set, and that flag is still false here, so this startup cleanup writes nothing back
            // to the config.
            _config = LorvoTroConfig.Load(host.CustomConfig);

            // Entferne ccdms-Temppfade sowohl aus dem "Open Recent"-Dropdown (MostRecentlyUsed)
            // als auch aus dem Hauptmenü (Datei > Zuletzt verwendet).
            RemoveKeePassRecentFiles(IsCcdmsTempPath, true);

            LoadRecentEcmList();
            _menuIcon = LoadMenuImage();
            _toolbarIconActive = _menuIcon;
            // The gray copy marks "not checked out" on the toolbar; if the icon resource is
            // missing, both images stay null and the button falls back to _menuIcon, which is also
            // null.
            _toolbarIconInactive = CreateGrayscaleImage(_menuIcon);
            _lang = DetectLang();

            var mw = _host.MainWindow;
            // All handlers run on the KeePass UI thread; Terminate unsubscribes the same five
            // handlers.
            mw.FormLoadPost += OnFormLoadPost;
            mw.FileOpened += OnFileOpened;
            mw.FileClosed += OnFileClosed;
            mw.FileClosingPre += OnFileClosingPre;
            mw.FileSaved += OnFileSaved;

            return true;
        }

        /// <summary>
        /// Removes the menu items and toolbar button only while the main window still exists, and
        /// always stops the active-database timer so its Tick cannot reach a torn-down plugin.
        /// </summary>
        public override void Terminate()
        {
            if (_host == null) return;
            var mw = _host.MainWindow;
            if (mw != null)
            {
                mw.FormLoadPost -= OnFormLoadPost;
                mw.FileOpened -= OnFileOpened;
                mw.FileClosed -= OnFileClosed;
                mw.FileClosingPre -= OnFileClosingPre;
                mw.FileSaved -= OnFileSaved;
                RemoveOpenFromEcmMenuItem();
                RemoveSaveToEcmMenuItem();
                RemoveOpenRecentEcmMenuItem();
                RemoveToolbarButton();
                RemoveRecentEcmMenuItems();
            }
            if (_activeDbTimer != null)
            {
                _activeDbTimer.Stop();
                _activeDbTimer.Dispose();
                _activeDbTimer = null;
            }
        }

        /// <summary>
        /// The menus are added once, and the startup open runs once; the two flags are separate, so
        /// a repeated FormLoadPost neither duplicates menu items nor reopens documents.
        /// </summary>
        private void OnFormLoadPost(object sender, EventArgs e)
        {
            if (!_menusAdded)
            {
                _menusAdded = true;
                var mw = _host != null ? _host.MainWindow : null;
                AddOpenFromEcmMenuItem(mw);
                AddSaveToEcmMenuItem(mw);
                AddOpenRecentEcmMenuItem(mw);
                AddToolbarButton(mw);
                RefreshRecentEcmMenuItems();
                StartAutoUpdateCheck();
                StartActiveDatabaseMonitor();
            }

            if (_initialOpenDone) return;
            _initialOpenDone = true;

            LorvoTroClient.DebugPopupStatic("Startup", string.Format(
                "LastOpenedFromEcm={0}\nLastDocId={1}\nLastTempPath={2}",
                _config.LastOpenedFromEcm,
                _config.LastDocId,
                _config.LastTempPath));
            // The last ECM document is restored before the AutoOpen picker. With both configured,
            // the user can get two open prompts in a row.
            TryOpenLastEcmIfMissing();

            if (!_config.AutoOpen) return;

            try
            {
                OpenFromEcmWithMode();
            }
            catch (Exception ex)
            {
                ShowEcmError(ex, T("OpenFailedPrefix"));
            }
        }

        /// <summary>
        /// The network fetch runs on a thread-pool thread; every dialog is sent back to the UI
        /// thread with BeginInvoke, and the download itself runs on a second pool thread so the
        /// window stays responsive.
        /// </summary>
        private void StartAutoUpdateCheck()
        {
            if (_updateCheckStarted) return;
            _updateCheckStarted = true;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    UpdateInfo info;
                    if (!TryGetUpdateInfo(UpdateUrl, out info))
                        return;

                    Version current = Assembly.GetExecutingAssembly().GetName().Version;
                    if (info.Version == null || current == null) return;
                    if (info.Version <= current) return;

                    var mw = _host != null ? _host.MainWindow : null;
                    if (mw == null) return;

                    // Captures current and info for the prompt. Any exception thrown after this
                    // point is raised on the UI thread, so the catch below does not see it.
                    mw.BeginInvoke((Action)(() =>
                    {
                        string msg = string.Format(
                            "Neue Version verfuegbar.\nAktuell: {0}\nVerfuegbar: {1}\nJetzt herunterladen?",
                            current,
                            info.Version);

                        DialogResult dr = MessageBox.Show(
                            msg,
                            T("TitleLorvotro"),
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information);

                        if (dr != DialogResult.Yes) return;

                        // DownloadAndInstallUpdate reports failure through errorText instead of
                        // throwing, so each outcome ends in exactly one message box.
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            string errorText;
                            if (!DownloadAndInstallUpdate(info, out errorText))
                            {
                                mw.BeginInvoke((Action)(() =>
                                {
                                    MessageBox.Show(
                                        "Update fehlgeschlagen: " + errorText,
                                        T("TitleLorvotro"),
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                                }));
                                return;
                            }

                            mw.BeginInvoke((Action)(() =>
                            {
                                MessageBox.Show(
                                    "Update heruntergeladen. Bitte KeePass neu starten, um es zu aktivieren.",
                                    T("TitleLorvotro"),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }));
                        });
                    }));
                }
                catch
                {
                    // ignore updates errors
                }
            });
        }

        /// <summary>
        /// The WinForms timer ticks on the UI thread every 400 ms and calls
        /// SyncActiveDatabaseState, which is a no-op until the active database path changes, for
        /// example after a tab switch.
        /// </summary>
        private void StartActiveDatabaseMonitor()
        {
            if (_activeDbTimer != null) return;
            _activeDbTimer = new Timer();
            _activeDbTimer.Interval = 400;
            _activeDbTimer.Tick += (s, e) => SyncActiveDatabaseState();
            _activeDbTimer.Start();
        }

        private sealed class UpdateInfo
        {
            public Version Version;
            public string DownloadUrl;
        }

        private bool TryGetUpdateInfo(string updateUrl, out UpdateInfo info)
        {
            info = new UpdateInfo();
            if (string.IsNullOrEmpty(updateUrl)) return false;

            string content = string.Empty;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "TordaNor";
                    content = wc.DownloadString(updateUrl);
                }
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrEmpty(content)) return false;

            string pluginTitle = GetPluginTitle();
            bool inSection = false;
            using (var reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = (line ?? string.Empty).Trim();
                    if (trimmed.Length == 0)
                        continue;

                    // A second ":" closes the section, so text after it is read as the download
                    // address again.
                    if (trimmed == ":")
                    {
                        inSection = !inSection;
                        continue;
                    }

                    if (inSection)
                    {
                        // Splits at the last colon, so a title that itself contains colons still
                        // parses: "A:B:1.0.0" gives title "A:B" and version "1.0.0". If several
                        // lines match the title, the last one that parses wins.
                        int idx = trimmed.LastIndexOf(':');
                        if (idx > 0)
                        {
                            string title = trimmed.Substring(0, idx).Trim();
                            string versionText = trimmed.Substring(idx + 1).Trim();
                            if (string.Equals(title, pluginTitle, StringComparison.OrdinalIgnoreCase))
                            {
                                Version v;
                                if (Version.TryParse(versionText, out v))
                                    info.Version = v;
                            }
                        }
                    }
                    else
                    {
                        // Only the first address is kept; "url=" is stripped, so "url= x" stores
                        // "x".
                        if (info.DownloadUrl == null)
                        {
                            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                info.DownloadUrl = trimmed;
                            }
                            else if (trimmed.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                            {
                                info.DownloadUrl = trimmed.Substring(4).Trim();
                            }
                        }
                    }
                }
            }

            // A download address without a matching version line still counts as no update
            // information.
            return info.Version != null;
        }

        /// <summary>
        /// Uses the assembly title so that the version file can hold several plugins; the fixed
        /// string is used only when the attribute is missing or empty.
        /// </summary>
        private static string GetPluginTitle()
        {
            try
            {
                object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    AssemblyTitleAttribute t = attrs[0] as AssemblyTitleAttribute;
                    if (t != null && !string.IsNullOrEmpty(t.Title))
                        return t.Title;
                }
            }
            catch
            {
            }

            return "CC ECM KeePass-Plugin";
        }

        /// <summary>
        /// Only absolute HTTPS addresses are accepted. The archive is extracted under the user temp
        /// folder, and one plugin file is copied into the folder that holds the running assembly.
        /// Every failure, including exceptions, becomes false plus a message in errorText.
        /// </summary>
        private bool DownloadAndInstallUpdate(UpdateInfo info, out string errorText)
        {
            errorText = string.Empty;
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl))
            {
                errorText = "Download-URL fehlt.";
                return false;
            }

            Uri downloadUri;
            if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out downloadUri) ||
                !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                errorText = "Download-URL muss HTTPS verwenden.";
                return false;
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "TordaNorUpdate");
            string zipPath = Path.Combine(tempDir, "update.zip");

            try
            {
                // ZipFile.ExtractToDirectory throws if a target file already exists, so any
                // leftovers from an earlier run are deleted first.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                using (WebClient wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "TordaNor";
                    wc.DownloadFile(downloadUri, zipPath);
                }

                string extractDir = Path.Combine(tempDir, "extracted");
                Directory.CreateDirectory(extractDir);
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                string[] plgxFiles = Directory.GetFiles(extractDir, "*.plgx", SearchOption.AllDirectories);
                string[] dllFiles = Directory.GetFiles(extractDir, "*.dll", SearchOption.AllDirectories);

                // A .plgx file takes priority over a .dll anywhere in the extracted tree; with
                // several candidates, the first one Directory.GetFiles returns is used.
                string sourceFile = null;
                if (plgxFiles != null && plgxFiles.Length > 0)
                    sourceFile = plgxFiles[0];
                else if (dllFiles != null && dllFiles.Length > 0)
                    sourceFile = dllFiles[0];

                if (string.IsNullOrEmpty(sourceFile))
                {
                    errorText = "Kein Plugin in der ZIP gefunden.";
                    return false;
                }

                string targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(targetDir))
                {
                    errorText = "Plugin-Verzeichnis nicht gefunden.";
                    return false;
                }

                // The file overwrites any same-named file next to the running assembly, but the
                // loaded plugin is not affected until KeePass restarts, which is why the success
                // message asks for a restart.
                string targetFile = Path.Combine(targetDir, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, targetFile, true);
                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Decides which ECM identity the newly opened file gets, in priority order: a pending open
        /// started by this plugin, a state cached for this path, and otherwise a cleared state with
        /// an optional delayed lookup by file name.
        /// </summary>
        private void OnFileOpened(object sender, FileOpenedEventArgs e)
        {
            if (e == null || e.Database == null) return;
            string path = e.Database.IOConnectionInfo.Path ?? string.Empty;
            LorvoTroClient.DebugPopupStatic("OnFileOpened", string.Format("path={0}", path));
            _activeDbPath = path;

            // The pending open is bound to whatever path KeePass opens next, because the ECM
            // client chooses the temp location itself.
            if (ApplyPendingEcmOpen(path))
                return;

            if (ApplyCachedEcmState(path))
            {
                return;
            }

            // A temp copy opened outside the ECM flow is still removed from KeePass's last-used
            // and recent lists so it is not offered again after it is deleted.
            if (IsCcdmsTempPath(path))
                ClearKeePassLastUsedFile(path);

            // ShouldDetectEcmForOpenedPath reads the config values from the previous session. That
            // works only because the reset state is not persisted before the check: the else
            // branch below would overwrite LastOpenedFromEcm with false.
            ResetEcmState();
            _tempDbPath = path;

            if (ShouldDetectEcmForOpenedPath(path))
            {
                ScheduleEcmDetect(path);
            }
            else
            {
                EnsureLastEcmStatePersisted();
            }
            UpdateToolbarIcon();
        }

        /// <summary>
        /// The temp file is deleted first (only if it was scheduled), then its cached identity is
        /// dropped, and then the active-database state is refreshed to whatever KeePass now shows.
        /// </summary>
        private void OnFileClosed(object sender, FileClosedEventArgs e)
        {
            if (e == null || e.IOConnectionInfo == null) return;
            string path = e.IOConnectionInfo.Path ?? string.Empty;

            TryDeletePendingTempFile(path);
            RemoveCachedEcmState(path);
            SyncActiveDatabaseState();
        }

        /// <summary>
        /// Uploads KeePass's own saves of an ECM temp file. It skips saves made by
        /// SaveLocalDatabase, failed saves, non-ECM databases, the case where automatic ECM calls
        /// are off, and saves whose path differs from the tracked temp path.
        /// </summary>
        private void OnFileSaved(object sender, FileSavedEventArgs e)
        {
            if (_suppressOnFileSaved) return;
            if (e == null || e.Database == null) return;
            if (!e.Success) return;
            if (!_openedFromEcm) return;
            if (!ShouldAllowAutoEcm("auto-save")) return;

            string path = e.Database.IOConnectionInfo.Path ?? string.Empty;
            // Guards against a save of a different, non-active database while the tracked state
            // belongs to another tab.
            if (string.IsNullOrEmpty(_tempDbPath) || !PathsEqual(path, _tempDbPath))
                return;

            try
            {
                var dms = new LorvoTroClient(_config);
                if (!_isReadOnly)
                {
                    if (string.IsNullOrEmpty(_docId))
                        throw new InvalidOperationException(T("NoDbInEcm"));
                    string errorText;
                    bool ok = dms.SaveDocByDocId(_docId, path, false, out errorText);
                    if (!ok) throw new InvalidOperationException(errorText);
                }
                else
                {
                    MessageBox.Show(
                        T("PromptNotCheckedOut"),
                        T("TitleLorvotro"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    string newId = dms.ImportDocument(path);
                    if (string.IsNullOrEmpty(newId))
                        throw new InvalidOperationException(T("NoDbInEcm"));

                    bool checkedOutNow = dms.CheckOutDocument(newId);
                    MarkEcmOpened(newId, _tempDbPath, false, checkedOutNow);
                }
            }
            catch (Exception ex)
            {
                ShowEcmError(ex, T("SaveFailedPrefix"));
            }
        }

        /// <summary>
        /// KeePass aborts the close when e.Cancel is set; HandleEcmClosing reports this through the
        /// ref flag.
        /// </summary>
        private void OnFileClosingPre(object sender, FileClosingEventArgs e)
        {
            if (e == null || e.Database == null) return;
            bool cancel = false;
            HandleEcmClosing(e.Database, ref cancel);
            if (cancel) e.Cancel = true;
        }

        /// <summary>
        /// Runs only for the tracked ECM temp file. Editable documents get save and check-in
        /// choices, and read-only ones may be imported as new documents. Every path that lets the
        /// close go ahead calls PrepareEcmTempForClose so the temp file is deleted afterwards. Any
        /// ECM failure or Cancel sets cancel and keeps the database open.
        /// </summary>
        private void HandleEcmClosing(PwDatabase db, ref bool cancel)
        {
            if (db == null) return;

            if (string.IsNullOrEmpty(_tempDbPath))
                return;
            string path = db.IOConnectionInfo.Path ?? string.Empty;
            if (!PathsEqual(path, _tempDbPath))
                return;

            if (!_openedFromEcm)
                return;
            // Without the client process no ECM call is made; the temp copy is still scheduled for
            // deletion, so unsaved or unuploaded changes in it are not sent anywhere.
            bool allowAuto = ShouldAllowAutoEcm("auto-close");
            if (!allowAuto)
            {
                PrepareEcmTempForClose(path);
                return;
            }

            // Read once before any save, because SaveLocalDatabase clears the modified flag.
            bool dbModified = db.Modified;
            var dms = new LorvoTroClient(_config);

            if (!_isReadOnly)
            {
                if (dbModified)
                {
                    bool doSaveChoice;
                    bool doCheckInChoice;
                    // Both boxes start checked; their values are used only when the dialog returns
                    // OK.
                    DialogResult dr = ShowCloseOptions(out doSaveChoice, out doCheckInChoice);
                    if (dr == DialogResult.Cancel)
                    {
                        cancel = true;
                        return;
                    }
                    try
                    {
                        if (doSaveChoice)
                            SaveLocalDatabase(db);

                        if (!string.IsNullOrEmpty(_docId))
                        {
                            if (doSaveChoice)
                            {
                                string saveError;
                                // One call uploads the saved temp file and, if chosen, checks the
                                // document in.
                                bool saveOk = dms.SaveDocByDocId(_docId, _tempDbPath, doCheckInChoice, out saveError);
                                if (!saveOk)
                                {
                                    // If the upload failed and a check-in was requested,
                                    // HandleCheckInFailed may still let the close go ahead. A
                                    // failure without check-in always keeps the database open.
                                    if (doCheckInChoice)
                                    {
                                        if (!HandleCheckInFailed(saveError, db, dms))
                                        {
                                            cancel = true;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        cancel = true;
                                        return;
                                    }
                                }
                            }
                            else if (doCheckInChoice)
                            {
                                bool checkInOk = dms.CheckInDocument(_docId);
                                if (!checkInOk)
                                {
                                    cancel = true;
                                    return;
                                }
                            }
                        }
                        // Also reached when _docId is empty, in which case no ECM call was made at
                        // all.
                        PrepareEcmTempForClose(path);
                    }
                    catch (Exception ex)
                    {
                        ShowEcmError(ex, T("SaveFailedPrefix"));
                        cancel = true;
                        return;
                    }
                }
                else
                {
                    // Nothing changed, so the only question is whether to release the checkout; No
                    // closes without checking in.
                    DialogResult dr = MessageBox.Show(
                        T("PromptCheckIn"),
                        T("TitleLorvotro"),
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);
                    if (dr == DialogResult.Cancel)
                    {
                        cancel = true;
                        return;
                    }
                    if (dr == DialogResult.Yes)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(_docId))
                            {
                                bool checkInOk = dms.CheckInDocument(_docId);
                                if (!checkInOk)
                                {
                                    cancel = true;
                                    return;
                                }
                            }
                            PrepareEcmTempForClose(path);
                        }
                        catch (Exception ex)
                        {
                            ShowEcmError(ex, T("SaveFailedPrefix"));
                            cancel = true;
                            return;
                        }
                    }
                    else
                    {
                        PrepareEcmTempForClose(path);
                    }
                }
            }
            else
            {
                // Read-only session: allow saving back into CC ECM if user confirms
                if (!dbModified)
                {
                    PrepareEcmTempForClose(path);
                    return;
                }

                DialogResult dr = MessageBox.Show(
                    T("PromptSaveInEcmReadOnly"),
                    T("TitleLorvotro"),
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (dr == DialogResult.Cancel)
                {
                    cancel = true;
                    return;
                }
                // Yes imports the temp file as a new document. The state fields are updated even
                // though the database is about to close, so they describe the new document until
                // the next open or sync replaces them.
                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        SaveLocalDatabase(db);
                        string newId = dms.ImportDocument(_tempDbPath);
                        if (string.IsNullOrEmpty(newId))
                            throw new InvalidOperationException(T("NoDbInEcm"));
                        _docId = newId;
                        _openedFromEcm = true;
                        _isReadOnly = false;
                        _docCheckedOut = false;
                        PrepareEcmTempForClose(path);
                    }
                    catch (Exception ex)
                    {
                        ShowEcmError(ex, T("SaveFailedPrefix"));
                        cancel = true;
                        return;
                    }
                }
                else
                {
                    PrepareEcmTempForClose(path);
                }
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively. If either path cannot be normalized, the raw
        /// strings are compared instead, so two empty or two null paths count as equal.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads KeePass's private menu fields by name through reflection. The item goes directly
        /// below the standard Open entry; if that entry is not found, it goes to the end of the
        /// File menu, and if neither field exists the item is created but never shown.
        /// </summary>
        private void AddOpenFromEcmMenuItem(MainForm mw)
        {
            if (mw == null || _openFromEcmItem != null) return;
            _openFromEcmItem = new ToolStripMenuItem(
                T("MenuOpen"));
            if (_menuIcon != null)
                _openFromEcmItem.Image = _menuIcon;
            _openFromEcmItem.Click += delegate
            {
                try
                {
                    OpenFromEcmWithMode();
                }
                catch (Exception ex)
                {
                    ShowEcmError(ex, T("OpenFailedPrefix"));
                }
            };
            // The anchor's own parent menu is used, so the item lands next to Open wherever
            // KeePass placed it.
            ToolStripMenuItem anchor = GetPrivateField<ToolStripMenuItem>(mw, "m_menuFileOpen");
            if (anchor != null && anchor.OwnerItem is ToolStripMenuItem)
            {
                ToolStripMenuItem owner = (ToolStripMenuItem)anchor.OwnerItem;
                int idx = owner.DropDownItems.IndexOf(anchor);
                if (idx >= 0)
                {
                    owner.DropDownItems.Insert(idx + 1, _openFromEcmItem);
                    return;
                }
            }
            ToolStripMenuItem fileMenu = GetPrivateField<ToolStripMenuItem>(mw, "m_menuFile");
            if (fileMenu != null)
                fileMenu.DropDownItems.Add(_openFromEcmItem);
        }

        private void RemoveOpenFromEcmMenuItem()
        {
            if (_openFromEcmItem == null) return;
            ToolStripMenuItem owner = _openFromEcmItem.OwnerItem as ToolStripMenuItem;
            if (owner != null)
                owner.DropDownItems.Remove(_openFromEcmItem);
            _openFromEcmItem = null;
        }

        /// <summary>
        /// Same placement scheme as the open item, anchored after Save As; both the menu item and
        /// the toolbar button call HandleSaveToEcm.
        /// </summary>
        private void AddSaveToEcmMenuItem(MainForm mw)
        {
            if (mw == null || _saveToEcmItem != null) return;
            _saveToEcmItem = new ToolStripMenuItem(
                T("MenuSave"));
            if (_menuIcon != null)
                _saveToEcmItem.Image = _menuIcon;
            _saveToEcmItem.Click += delegate
            {
                HandleSaveToEcm();
            };
            ToolStripMenuItem anchor = GetPrivateField<ToolStripMenuItem>(mw, "m_menuFileSaveAs");
            if (anchor != null && anchor.OwnerItem is ToolStripMenuItem)
            {
                ToolStripMenuItem owner = (ToolStripMenuItem)anchor.OwnerItem;
                int idx = owner.DropDownItems.IndexOf(anchor);
                if (idx >= 0)
                {
                    owner.DropDownItems.Insert(idx + 1, _saveToEcmItem);
                    return;
                }
            }
            ToolStripMenuItem fileMenu = GetPrivateField<ToolStripMenuItem>(mw, "m_menuFile");
            if (fileMenu != null)
                fileMenu.DropDownItems.Add(_saveToEcmItem);
        }

        private void RemoveSaveToEcmMenuItem()
        {
            if (_saveToEcmItem == null) return;
            ToolStripMenuItem owner = _saveToEcmItem.OwnerItem as ToolStripMenuItem;
            if (owner != null)
                owner.DropDownItems.Remove(_saveToEcmItem);
            _saveToEcmItem = null;
        }

        /// <summary>
        /// The submenu is placed right after the open item, but only if that item is a direct child
        /// of the File menu; otherwise it is appended at the end.
        /// </summary>
        private void AddOpenRecentEcmMenuItem(MainForm mw)
        {
            if (mw == null || _openRecentEcmMenuItem != null) return;
            _openRecentEcmMenuItem = new ToolStripMenuItem(
                T("MenuOpenRecentEcm"));
            if (_menuIcon != null)
                _openRecentEcmMenuItem.Image = _menuIcon;
            ToolStripMenuItem fileMenu = GetPrivateField<ToolStripMenuItem>(mw, "m_menuFile");
            if (fileMenu != null)
            {
                int insertIndex = -1;
                for (int i = 0; i < fileMenu.DropDownItems.Count; i++)
                {
                    ToolStripItem item = fileMenu.DropDownItems[i];
                    ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                    if (menuItem == null)
                        continue;
                    if (menuItem == _openFromEcmItem)
                    {
                        insertIndex = i + 1;
                        break;
                    }
                }
                // An index found in the loop is at most Count, so Insert can also place the item
                // at the very end.
                if (insertIndex >= 0 && insertIndex <= fileMenu.DropDownItems.Count)
                    fileMenu.DropDownItems.Insert(insertIndex, _openRecentEcmMenuItem);
                else
                    fileMenu.DropDownItems.Add(_openRecentEcmMenuItem);
            }
        }

        private void RemoveOpenRecentEcmMenuItem()
        {
            if (_openRecentEcmMenuItem == null) return;
            ToolStripMenuItem owner = _openRecentEcmMenuItem.OwnerItem as ToolStripMenuItem;
            if (owner != null)
                owner.DropDownItems.Remove(_openRecentEcmMenuItem);
            _openRecentEcmMenuItem = null;
        }

        /// <summary>
        /// Rebuilds the submenu from _recentEcm each time; with no entries the parent stays present
        /// but has no items.
        /// </summary>
        private void RefreshRecentEcmMenuItems()
        {
            RemoveRecentEcmMenuItems();

            if (_openRecentEcmMenuItem == null) return;
            if (_recentEcm.Count == 0) return;

            foreach (RecentEcmEntry entry in _recentEcm)
            {
                string text = string.Format("{0} (CC ECM)", entry.Title);
                ToolStripMenuItem item = new ToolStripMenuItem(text);
                item.Tag = entry.DocId;
                // Each lambda captures its own loop entry, so every item opens its own document
                // id.
                item.Click += delegate
                {
                    OpenRecentEcmDocument(entry.DocId, entry.Title);
                };
                _openRecentEcmMenuItem.DropDownItems.Add(item);
                _recentEcmItems.Add(item);
            }
        }

        /// <summary>
        /// Removes only the items this class added, so other entries in the submenu are left alone.
        /// </summary>
        private void RemoveRecentEcmMenuItems()
        {
            if (_openRecentEcmMenuItem == null || _recentEcmItems.Count == 0)
                return;
            foreach (ToolStripItem item in _recentEcmItems)
            {
                _openRecentEcmMenuItem.DropDownItems.Remove(item);
            }
            _recentEcmItems.Clear();
        }

        /// <summary>
        /// The button starts with the gray icon; UpdateToolbarIcon then switches it to the colored
        /// icon if the active database is already checked out.
        /// </summary>
        private void AddToolbarButton(MainForm mw)
        {
            if (mw == null || _toolbarButton != null) return;

            ToolStrip ts = FindMainToolStrip(mw);
            if (ts == null) return;

            _toolbarButton = new ToolStripButton();
            _toolbarButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _toolbarButton.Text = T("TitleLorvotro");
            _toolbarButton.ToolTipText = T("MenuSave");
            _toolbarButton.ImageScaling = ToolStripItemImageScaling.SizeToFit;
            _toolbarButton.Image = _toolbarIconInactive ?? _menuIcon;
            _toolbarButton.Click += delegate { HandleSaveToEcm(); };

            InsertToolbarButtonAfterSaveAll(ts, _toolbarButton);
            UpdateToolbarIcon();
        }

        private void RemoveToolbarButton()
        {
            if (_toolbarButton == null) return;
            ToolStrip owner = _toolbarButton.Owner;
            if (owner != null)
                owner.Items.Remove(_toolbarButton);
            _toolbarButton = null;
        }

        /// <summary>
        /// Loads the embedded icon as a bitmap. Null means no resource or a decoding error, and
        /// every user of the result handles null.
        /// </summary>
        private static Image LoadMenuImage()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(
                    "TordaNor.Resources.CC_ECM_Arbeitsplatz.ico"))
                {
                    if (stream == null)
                        return null;
                    using (Icon ico = new Icon(stream))
                    {
                        return ico.ToBitmap();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Draws the source through a luminance matrix. Each output channel becomes 0.3 R + 0.59 G
        /// + 0.11 B, and alpha is kept. For example, pure red (255, 0, 0) becomes gray at about 76.
        /// </summary>
        private static Image CreateGrayscaleImage(Image src)
        {
            if (src == null) return null;
            try
            {
                Bitmap bmp = new Bitmap(src.Width, src.Height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    using (ImageAttributes attrs = new ImageAttributes())
                    {
                        ColorMatrix matrix = new ColorMatrix(new float[][]
                        {
                            new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                            new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                            new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                            new float[] { 0,    0,    0,    1, 0 },
                            new float[] { 0,    0,    0,    0, 1 }
                        });
                        attrs.SetColorMatrix(matrix);
                        g.DrawImage(
                            src,
                            new Rectangle(0, 0, src.Width, src.Height),
                            0, 0, src.Width, src.Height,
                            GraphicsUnit.Pixel,
                            attrs);
                    }
                }
                return bmp;
            }
            catch
            {
                // On a GDI+ failure the colored source is returned, so the button still shows an
                // icon, just without the checked-out distinction.
                return src;
            }
        }

        /// <summary>
        /// Finds only non-public instance fields declared on the object's runtime type, and returns
        /// null if the field is missing or holds another type, so a KeePass layout change degrades
        /// to the fallback paths.
        /// </summary>
        private static T GetPrivateField<T>(object instance, string fieldName) where T : class
        {
            if (instance == null) return null;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo field = instance.GetType().GetField(fieldName, flags);
            if (field == null) return null;
            return field.GetValue(instance) as T;
        }

        /// <summary>
        /// Tries the known field name, then a few other likely names, then any ToolStrip field. A
        /// strip that has items wins over an empty one, and the first empty strip is used only as a
        /// last resort.
        /// </summary>
        private static ToolStrip FindMainToolStrip(MainForm mw)
        {
            if (mw == null) return null;

            ToolStrip ts = GetPrivateField<ToolStrip>(mw, "m_toolMain");
            if (ts != null) return ts;

            string[] names = new string[]
            {
                "m_tbStandard",
                "m_toolStripMain",
                "m_toolStrip",
                "m_tb"
            };
            foreach (string n in names)
            {
                ts = GetPrivateField<ToolStrip>(mw, n);
                if (ts != null) return ts;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo[] fields = mw.GetType().GetFields(flags);
            ToolStrip fallback = null;
            foreach (FieldInfo f in fields)
            {
                if (!typeof(ToolStrip).IsAssignableFrom(f.FieldType))
                    continue;
                ToolStrip candidate = f.GetValue(mw) as ToolStrip;
                if (candidate == null) continue;
                if (candidate.Items.Count > 0)
                    return candidate;
                if (fallback == null)
                    fallback = candidate;
            }
            return fallback;
        }

        /// <summary>
        /// Recognizes KeePass's Save All button by a loose match on its name, text or tooltip, and
        /// inserts the button right after it. Example: an item named "m_tbSaveAll" at index 5 puts
        /// the button at index 6. If nothing matches, the button goes to the end of the strip.
        /// </summary>
        private static void InsertToolbarButtonAfterSaveAll(ToolStrip ts, ToolStripButton button)
        {
            if (ts == null || button == null) return;

            for (int i = 0; i < ts.Items.Count; i++)
            {
                ToolStripItem it = ts.Items[i];
                if (it == null) continue;
                string name = it.Name ?? string.Empty;
                string text = it.Text ?? string.Empty;
                string tip = it.ToolTipText ?? string.Empty;

                bool looksLikeSaveAll =
                    name.IndexOf("SaveAll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("m_tbSaveAll", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("Save All", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("Save all", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("Save all Databases", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tip.IndexOf("Save All", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tip.IndexOf("Save all", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tip.IndexOf("Save all Databases", StringComparison.OrdinalIgnoreCase) >= 0;

                if (looksLikeSaveAll)
                {
                    ts.Items.Insert(i + 1, button);
                    return;
                }
            }

            ts.Items.Add(button);
        }

        /// <summary>
        /// This explicit user action re-enables automatic ECM calls. Checkout happens only when the
        /// user chooses editing, and the state is recorded before KeePass opens the file.
        /// </summary>
        private void OpenFromEcmWithMode()
        {
            EnableEcmAuto();
            var dms = new LorvoTroClient(_config);
            LorvoTroGetResult res = dms.GetDocument();
            if (string.IsNullOrEmpty(res.SourcePath))
                throw new InvalidOperationException(T("NoDbInEcm"));

            bool openReadWrite = AskYesNo(
                T("TitleOpenDoc"),
                T("PromptOpenEdit"));

            // A refused checkout leaves _docCheckedOut false while the session still counts as
            // editable, and the toolbar then shows the gray icon.
            if (openReadWrite)
                _docCheckedOut = dms.CheckOutDocument(res.DocId);
            else
                _docCheckedOut = false;
            _tempDbPath = res.SourcePath;
            UpdateRecentEcm(res.DocId, dms);
            // MarkEcmOpened must run before OpenDatabase, because the FileOpened event raised
            // during the open finds this state through ApplyCachedEcmState.
            MarkEcmOpened(res.DocId, res.SourcePath, !openReadWrite, _docCheckedOut);
            IOConnectionInfo ioc = IOConnectionInfo.FromPath(res.SourcePath);
            _host.MainWindow.OpenDatabase(ioc, null, false);
        }

        /// <summary>
        /// Maps the two-letter UI culture code; any other language, or a lookup failure, falls back
        /// to English.
        /// </summary>
        private static UiLang DetectLang()
        {
            try
            {
                string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                switch (lang)
                {
                    case "de": return UiLang.De;
                    case "nl": return UiLang.Nl;
                    case "fr": return UiLang.Fr;
                    case "es": return UiLang.Es;
                    default: return UiLang.En;
                }
            }
            catch
            {
                return UiLang.En;
            }
        }

        /// <summary>
        /// Returns the UI text for a key in the language chosen at startup; each key has its own
        /// switch with English as the default branch.
        /// </summary>
        private string T(string key)
        {
            switch (key)
            {
                case "MenuOpen":
                    switch (_lang)
                    {
                        case UiLang.De: return "Öffnen aus CC ECM";
                        case UiLang.Nl: return "Openen vanuit CC ECM";
                        case UiLang.Fr: return "Ouvrir depuis CC ECM";
                        case UiLang.Es: return "Abrir desde CC ECM";
                        default: return "Open from CC ECM";
                    }
                case "MenuSave":
                    switch (_lang)
                    {
                        case UiLang.De: return "Speichern in CC ECM";
                        case UiLang.Nl: return "Opslaan naar CC ECM";
                        case UiLang.Fr: return "Enregistrer dans CC ECM";
                        case UiLang.Es: return "Guardar en CC ECM";
                        default: return "Save to CC ECM";
                    }
                case "MenuOpenRecentEcm":
                    switch (_lang)
                    {
                        case UiLang.De: return "Zuletzt aus CC ECM";
                        case UiLang.Nl: return "Recent uit CC ECM";
                        case UiLang.Fr: return "Récents depuis CC ECM";
                        case UiLang.Es: return "Recientes desde CC ECM";
                        default: return "Open Recent from CC ECM";
                    }
                // The dialog title is the same in every language.
                case "TitleLorvotro":
                    return "CC ECM";
                case "TitleOpenDoc":
                    switch (_lang)
                    {
                        case UiLang.De: return "Dokument öffnen";
                        case UiLang.Nl: return "Document openen";
                        case UiLang.Fr: return "Ouvrir le document";
                        case UiLang.Es: return "Abrir documento";
                        default: return "Open document";
                    }
                case "PromptOpenEdit":
                    switch (_lang)
                    {
                        case UiLang.De: return "Zur Bearbeitung öffnen? (Nein = Nur Lesen)";
                        case UiLang.Nl: return "Openen om te bewerken? (Nee = alleen-lezen)";
                        case UiLang.Fr: return "Ouvrir pour modification? (Non = lecture seule)";
                        case UiLang.Es: return "Abrir para editar? (No = solo lectura)";
                        default: return "Open for editing? (No = Read-only)";
                    }
                case "PromptSaveCheckIn":
                    switch (_lang)
                    {
                        case UiLang.De: return "Speichern und zurücklegen?";
                        case UiLang.Nl: return "Opslaan en inchecken?";
                        case UiLang.Fr: return "Enregistrer et archiver?";
                        case UiLang.Es: return "Guardar y registrar?";
                        default: return "Save and check in?";
                    }
                case "PromptCheckIn":
                    switch (_lang)
                    {
                        case UiLang.De: return "Möchten Sie die Datei in CC ECM zurücklegen?";
                        case UiLang.Nl: return "Inchecken?";
                        case UiLang.Fr: return "Archiver?";
                        case UiLang.Es: return "Registrar?";
                        default: return "Check in?";
                    }
                case "PromptNotCheckedOut":
                    switch (_lang)
                    {
                        case UiLang.De: return "Dokument ist nicht ausgecheckt.";
                        case UiLang.Nl: return "Document is niet uitgecheckt.";
                        case UiLang.Fr: return "Le document n'est pas extrait.";
                        case UiLang.Es: return "El documento no está desprotegido.";
                        default: return "Document is not checked out.";
                    }
                case "PromptSaveInEcm":
                    switch (_lang)
                    {
                        case UiLang.De: return "In CC ECM speichern?";
                        case UiLang.Nl: return "Opslaan in CC ECM?";
                        case UiLang.Fr: return "Enregistrer dans CC ECM?";
                        case UiLang.Es: return "Guardar en CC ECM?";
                        default: return "Save in CC ECM?";
                    }
                case "PromptSaveInEcmReadOnly":
                    switch (_lang)
                    {
                        case UiLang.De: return "Dokument ist nicht in CC ECM ausgecheckt, möchten Sie es in CC ECM speichern?";
                        case UiLang.Nl: return "Document is niet uitgecheckt in CC ECM, wilt u het in CC ECM opslaan?";
                        case UiLang.Fr: return "Le document n'est pas extrait dans CC ECM, voulez-vous l'enregistrer dans CC ECM ?";
                        case UiLang.Es: return "El documento no está desprotegido en CC ECM, ¿desea guardarlo en CC ECM?";
                        default: return "Document is not checked out in CC ECM. Save it to CC ECM?";
                    }
                case "PromptCloseOptions":
                    switch (_lang)
                    {
                        case UiLang.De: return "Das Dokument wird geschlossen.";
                        case UiLang.Nl: return "Het document wordt gesloten.";
                        case UiLang.Fr: return "Le document sera fermé.";
                        case UiLang.Es: return "El documento se cerrará.";
                        default: return "The document will be closed.";
                    }
                case "LabelSave":
                    switch (_lang)
                    {
                        case UiLang.De: return "Speichern";
                        case UiLang.Nl: return "Opslaan";
                        case UiLang.Fr: return "Enregistrer";
                        case UiLang.Es: return "Guardar";
                        default: return "Save";
                    }
                case "LabelCheckIn":
                    switch (_lang)
                    {
                        case UiLang.De: return "Zurücklegen";
                        case UiLang.Nl: return "Inchecken";
                        case UiLang.Fr: return "Archiver";
                        case UiLang.Es: return "Registrar";
                        default: return "Check in";
                    }
                case "PromptNotCheckedInSave":
                    switch (_lang)
                    {
                        case UiLang.De: return "Dokument wurde nicht eingecheckt. Speichern?";
                        case UiLang.Nl: return "Document is niet ingecheckt. Opslaan?";
                        case UiLang.Fr: return "Le document n'a pas été archivé. Enregistrer?";
                        case UiLang.Es: return "El documento no se registró. ¿Guardar?";
                        default: return "Document was not checked in. Save?";
                    }
                case "EcmConnectionFailed":
                    switch (_lang)
                    {
                        case UiLang.De: return "Verbindung zu CC ECM nicht möglich.";
                        case UiLang.Nl: return "Verbinding met CC ECM niet mogelijk.";
                        case UiLang.Fr: return "Connexion à CC ECM impossible.";
                        case UiLang.Es: return "No es posible conectar con CC ECM.";
                        default: return "Connection to CC ECM not possible.";
                    }
                case "PromptReturnDb":
                    switch (_lang)
                    {
                        case UiLang.De: return "Datenbank in CC ECM zurücklegen?";
                        case UiLang.Nl: return "Database in CC ECM inchecken?";
                        case UiLang.Fr: return "Archiver la base dans CC ECM?";
                        case UiLang.Es: return "Registrar la base en CC ECM?";
                        default: return "Check in database to CC ECM?";
                    }
                case "PromptSave":
                    switch (_lang)
                    {
                        case UiLang.De: return "Speichern?";
                        case UiLang.Nl: return "Opslaan?";
                        case UiLang.Fr: return "Enregistrer?";
                        case UiLang.Es: return "Guardar?";
                        default: return "Save?";
                    }
                case "Cancel":
                    switch (_lang)
                    {
                        case UiLang.De: return "Abbrechen";
                        case UiLang.Nl: return "Annuleren";
                        case UiLang.Fr: return "Annuler";
                        case UiLang.Es: return "Cancelar";
                        default: return "Cancel";
                    }
                case "OpenFailed":
                    switch (_lang)
                    {
                        case UiLang.De: return "Öffnen fehlgeschlagen.";
                        case UiLang.Nl: return "Openen mislukt.";
                        case UiLang.Fr: return "Echec d'ouverture.";
                        case UiLang.Es: return "Apertura fallida.";
                        default: return "Open failed.";
                    }
                case "OpenFailedPrefix":
                    switch (_lang)
                    {
                        case UiLang.De: return "CC ECM öffnen fehlgeschlagen:";
                        case UiLang.Nl: return "CC ECM openen mislukt:";
                        case UiLang.Fr: return "Echec d'ouverture CC ECM:";
                        case UiLang.Es: return "Error al abrir CC ECM:";
                        default: return "CC ECM open failed:";
                    }
                case "SaveFailedPrefix":
                    switch (_lang)
                    {
                        case UiLang.De: return "CC ECM speichern fehlgeschlagen:";
                        case UiLang.Nl: return "CC ECM opslaan mislukt:";
                        case UiLang.Fr: return "Echec d'enregistrement CC ECM:";
                        case UiLang.Es: return "Error al guardar en CC ECM:";
                        default: return "CC ECM save failed:";
                    }
                case "SaveSkippedPrefix":
                    switch (_lang)
                    {
                        case UiLang.De: return "CC ECM speichern übersprungen:";
                        case UiLang.Nl: return "CC ECM opslaan overgeslagen:";
                        case UiLang.Fr: return "Enregistrement CC ECM ignore:";
                        case UiLang.Es: return "Guardar en CC ECM omitido:";
                        default: return "CC ECM save skipped:";
                    }
                case "NoDbOpen":
                    switch (_lang)
                    {
                        case UiLang.De: return "Keine Datenbank geöffnet.";
                        case UiLang.Nl: return "Geen database geopend.";
                        case UiLang.Fr: return "Aucune base ouverte.";
                        case UiLang.Es: return "No hay base abierta.";
                        default: return "No database is open.";
                    }
                case "NoDbInEcm":
                    switch (_lang)
                    {
                        case UiLang.De: return "Keine Datenbank in CC ECM hinterlegt.";
                        case UiLang.Nl: return "Geen database in CC ECM opgeslagen.";
                        case UiLang.Fr: return "Aucune base dans CC ECM.";
                        case UiLang.Es: return "No hay base en CC ECM.";
                        default: return "No database stored in CC ECM.";
                    }
                case "SaveDocErrorFmt":
                    switch (_lang)
                    {
                        case UiLang.De: return "Fehler beim Speichern des Dokuments: {0}";
                        case UiLang.Nl: return "Fout bij opslaan van document: {0}";
                        case UiLang.Fr: return "Erreur lors de l'enregistrement du document: {0}";
                        case UiLang.Es: return "Error al guardar el documento: {0}";
                        default: return "Error while saving document: {0}";
                    }
                // An unknown key comes back unchanged, so a typo in a key shows the key itself
                // instead of throwing.
                default:
                    return key;
            }
        }

        /// <summary>
        /// Translates exact English messages into the UI language. For example, "Error while saving
        /// document: timeout" shown in German becomes "Fehler beim Speichern des Dokuments:
        /// timeout". Any other text passes through unchanged.
        /// </summary>
        private string LocalizeError(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return msg;
            const string noDb = "No database stored in CC ECM.";
            const string openFailed = "Open failed.";
            const string saveDocPrefix = "Error while saving document: ";
            if (msg == noDb) return T("NoDbInEcm");
            if (msg == openFailed) return T("OpenFailed");
            if (msg.StartsWith(saveDocPrefix))
            {
                string tail = msg.Substring(saveDocPrefix.Length);
                return string.Format(T("SaveDocErrorFmt"), tail);
            }
            return msg;
        }

        /// <summary>
        /// Swaps the arguments into MessageService's text-then-title order; the true makes Yes the
        /// default button.
        /// </summary>
        private static bool AskYesNo(string title, string text)
        {
            return MessageService.AskYesNo(text, title, true);
        }

        /// <summary>
        /// Saves through KeePass's normal save path; while it runs, OnFileSaved ignores the event
        /// so the caller does its own ECM upload. The finally block clears the flag even when the
        /// save throws.
        /// </summary>
        private void SaveLocalDatabase(PwDatabase db)
        {
            if (db == null || _host == null || _host.MainWindow == null)
                return;

            try
            {
                _suppressOnFileSaved = true;
                _host.MainWindow.SaveDatabase(db, this);
            }
            finally
            {
                _suppressOnFileSaved = false;
            }
        }

        /// <summary>
        /// Removes only entries equal to this one path, using the same normalization as PathsEqual.
        /// </summary>
        private void ClearKeePassLastUsedFile(string path)
        {
            RemoveKeePassRecentFiles(
                candidate => !string.IsNullOrEmpty(candidate) && PathsEqual(candidate, path),
                true);
        }

        /// <summary>
        /// Reaches KeePass's static configuration by reflection and clears LastUsedFile and
        /// matching MostRecentlyUsed entries. Every removed path is then passed to the live menu
        /// refresh. Any missing member or exception ends the method silently, leaving the lists as
        /// they were from that point on.
        /// </summary>
        private void RemoveKeePassRecentFiles(Func<string, bool> shouldRemove, bool clearLastUsed)
        {
            try
            {
                if (shouldRemove == null)
                    return;

                List<string> removedPaths = new List<string>();
                // After startup, the current ECM state is written to the config before KeePass's
                // configuration is changed.
                if (_initialOpenDone)
                    EnsureLastEcmStatePersisted();

                // The chain Program.Config.Application is resolved step by step; a null at any
                // step means nothing can be changed.
                Type programType = Type.GetType("KeePass.Program, KeePass");
                if (programType == null)
                    return;

                PropertyInfo configProp = programType.GetProperty("Config",
                    BindingFlags.Public | BindingFlags.Static);
                if (configProp == null)
                    return;

                object config = configProp.GetValue(null, null);
                if (config == null)
                    return;

                PropertyInfo appProp = config.GetType().GetProperty("Application");
                if (appProp == null)
                    return;

                object app = appProp.GetValue(config, null);
                if (app == null)
                    return;

                // 1) Clear LastUsedFile if it matches
                PropertyInfo lastUsedFileProp = app.GetType().GetProperty("LastUsedFile");
                if (lastUsedFileProp == null)
                    return;

                object lastUsed = lastUsedFileProp.GetValue(app, null);
                // Returning here also skips the MostRecentlyUsed cleanup when KeePass has no
                // last-used entry object.
                if (lastUsed == null)
                    return;

                PropertyInfo lastPathProp = lastUsed.GetType().GetProperty("Path");
                string lastPath = lastPathProp != null
                    ? lastPathProp.GetValue(lastUsed, null) as string
                    : null;

                if (clearLastUsed
                    && lastPathProp != null
                    && !string.IsNullOrEmpty(lastPath)
                    && shouldRemove(lastPath))
                {
                    lastPathProp.SetValue(lastUsed, string.Empty, null);
                    removedPaths.Add(lastPath);
                }

                // 2) Remove matching entries from MostRecentlyUsed (drives "Open Recent" dropdown)
                PropertyInfo mruListProp = app.GetType().GetProperty("MostRecentlyUsed");
                if (mruListProp != null)
                {
                    object mruList = mruListProp.GetValue(app, null);
                    if (mruList != null)
                    {
                        PropertyInfo itemsProp = mruList.GetType().GetProperty("Items");
                        object itemsObj = itemsProp != null ? itemsProp.GetValue(mruList, null) : null;
                        IList items = itemsObj as IList;
                        if (items != null)
                        {
                            // Iterate backwards to remove
                            for (int i = items.Count - 1; i >= 0; --i)
                            {
                                object ioci = items[i];
                                if (ioci == null)
                                    continue;

                                // IOConnectionInfo has a Path property
                                PropertyInfo pathProp = ioci.GetType().GetProperty("Path");
                                string p = pathProp != null
                                    ? pathProp.GetValue(ioci, null) as string
                                    : null;
                                if (!string.IsNullOrEmpty(p) && shouldRemove(p))
                                {
                                    removedPaths.Add(p);
                                    items.RemoveAt(i);
                                }
                            }
                        }
                    }
                }

                // Changing the stored lists does not update the File menu that is already built,
                // so the same paths are also taken out of the live MRU list.
                RefreshKeePassRecentFilesUi(removedPaths);
            }
            catch
            {
                // no popup; just fail silently
            }
        }

        /// <summary>
        /// Removes each path from the main window's MRU list and rebuilds the menu and UI only if
        /// at least one entry was actually found.
        /// </summary>
        private void RefreshKeePassRecentFilesUi(IEnumerable<string> removedPaths)
        {
            try
            {
                MainForm mw = _host != null ? _host.MainWindow : null;
                if (mw == null || removedPaths == null)
                    return;

                bool changed = false;
                MruList mru = mw.FileMruList;
                if (mru == null)
                    return;

                foreach (string removedPath in removedPaths)
                {
                    if (string.IsNullOrEmpty(removedPath))
                        continue;
                    if (mru.RemoveItem(removedPath))
                        changed = true;
                }

                if (changed)
                {
                    mru.UpdateMenu();
                    mw.UpdateUI(false, null, true, null, true, null, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when the path is one of the ECM temp roots or lies below one. Example: with root
        /// C:\T\ccdms, the path C:\T\ccdms\12\db.kdbx matches, but C:\T\ccdmsX\db.kdbx does not,
        /// because the prefix must end with a separator.
        /// </summary>
        private static bool IsCcdmsTempPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                string full = Path.GetFullPath(path)
                                  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                foreach (string knownRoot in GetKnownCcdmsTempRoots())
                {
                    if (string.IsNullOrEmpty(knownRoot))
                        continue;

                    if (string.Equals(full, knownRoot, StringComparison.OrdinalIgnoreCase))
                        return true;

                    string prefix = knownRoot + Path.DirectorySeparatorChar;
                    if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch
            {
                // Used only when the path cannot be normalized: a plain "ccdms" folder segment
                // anywhere in the string counts as temp.
                return path.IndexOf("\\ccdms\\", StringComparison.OrdinalIgnoreCase) >= 0
                       || path.IndexOf("/ccdms/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// The default root is the "ccdms" folder under the user temp path. A user-defined temp
        /// folder from the current-user registry is added when it is set and differs from the
        /// default; a registry error leaves only the default.
        /// </summary>
        private static IEnumerable<string> GetKnownCcdmsTempRoots()
        {
            List<string> roots = new List<string>();
            roots.Add(NormalizeDirectoryPath(Path.Combine(Path.GetTempPath(), "ccdms")));

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\LanriNex GmbH\CC ECM\Misc"))
                {
                    string configured = key != null
                        ? key.GetValue("UserTempUserDefinedPath", string.Empty) as string
                        : string.Empty;
                    string normalized = NormalizeDirectoryPath(configured);
                    if (!string.IsNullOrEmpty(normalized) &&
                        roots.FindIndex(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase)) < 0)
                    {
                        roots.Add(normalized);
                    }
                }
            }
            catch
            {
            }

            return roots;
        }

        /// <summary>
        /// Gives comparable directory strings: blank input becomes empty, and trailing separators
        /// are cut, so "C:\T\ccdms\" becomes "C:\T\ccdms".
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Called while the close is still pending: the path is removed from the recent lists at
        /// once, and the file is deleted later by OnFileClosed after KeePass has released it.
        /// </summary>
        private void PrepareEcmTempForClose(string path)
        {
            ClearKeePassLastUsedFile(path);
            if (!string.IsNullOrEmpty(path))
                _pendingTempCleanupPaths.Add(path);
        }

        /// <summary>
        /// Deletes only paths previously scheduled, and removes the path from the schedule first,
        /// so deletion is attempted for one close only even if it fails.
        /// </summary>
        private void TryDeletePendingTempFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            if (!_pendingTempCleanupPaths.Remove(path))
                return;

            try
            {
                // Up to three tries with a 150 ms pause after each locked or denied attempt,
                // blocking the UI thread for at most about 450 ms. A file still locked after that
                // stays on disk.
                for (int i = 0; i < 3; i++)
                {
                    if (!File.Exists(path))
                    {
                        return;
                    }

                    try
                    {
                        File.Delete(path);
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(150);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Thread.Sleep(150);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the live state as the "last" state, so a non-ECM database clears
        /// LastOpenedFromEcm and the next start will not reopen anything.
        /// </summary>
        private void EnsureLastEcmStatePersisted()
        {
            if (_config == null) return;

            _config.LastDocId = _docId ?? "";
            _config.LastOpenedFromEcm = _openedFromEcm;
            _config.LastTempPath = _tempDbPath ?? "";
            _config.Save(_host.CustomConfig);
        }

        /// <summary>
        /// Asks for the open mode, records a pending open, and has the ECM client open the
        /// document. KeePass's FileOpened event then consumes the pending state, whether it arrives
        /// during OpenDocument or after it returns.
        /// </summary>
        private void OpenRecentEcmDocument(string docId, string title)
        {
            try
            {
                EnableEcmAuto();
                var dms = new LorvoTroClient(_config);
                bool openReadWrite = AskYesNo(
                    T("TitleOpenDoc"),
                    T("PromptOpenEdit"));

                // Stored before OpenDocument because the FileOpened event can arrive during that
                // call. The checkout flag is an optimistic guess that is corrected below once the
                // real checkout result is known.
                SetPendingEcmOpen(docId, !openReadWrite, openReadWrite);
                bool ok = dms.OpenDocument(docId, 7, !openReadWrite);
                if (!ok)
                    throw new InvalidOperationException(T("OpenFailed"));
                // UpdateCurrentOrPendingEcmState updates whichever record currently holds this
                // document: the pending one if the file has not opened yet, or the live state if
                // it has.
                if (openReadWrite)
                    UpdateCurrentOrPendingEcmState(docId, false, dms.CheckOutDocument(docId));
            }
            catch (Exception ex)
            {
                ClearPendingEcmOpen();
                ShowEcmError(ex, T("OpenFailedPrefix"));
            }
        }

        /// <summary>
        /// At startup, reopens the document recorded in the last session through the ECM client,
        /// provided automatic ECM calls are allowed.
        /// </summary>
        private void TryOpenLastEcmIfMissing()
        {
            if (_config == null) return;
            if (!_config.LastOpenedFromEcm) return;
            if (string.IsNullOrEmpty(_config.LastDocId)) return;
            if (!ShouldAllowAutoEcm("auto-open")) return;

            string lastPath = _config.LastTempPath ?? string.Empty;
            // An existing file outside the ECM temp roots is left alone and nothing is reopened. A
            // leftover temp copy is deleted first so the client writes a fresh one.
            if (!string.IsNullOrEmpty(lastPath) && File.Exists(lastPath))
            {
                if (!IsCcdmsTempPath(lastPath))
                    return;

                try
                {
                    File.Delete(lastPath);
                }
                catch
                {
                }
            }

            try
            {
                var dms = new LorvoTroClient(_config);
                LorvoTroClient.DebugPopupStatic("TryOpenLastEcmIfMissing", string.Format(
                    "docId={0}\nlastPath={1}",
                    _config.LastDocId,
                    _config.LastTempPath));
                bool openReadWrite = AskYesNo(
                    T("TitleOpenDoc"),
                    T("PromptOpenEdit"));
                SetPendingEcmOpen(_config.LastDocId, !openReadWrite, openReadWrite);
                bool ok = dms.OpenDocument(_config.LastDocId, 7, !openReadWrite);
                if (!ok)
                    throw new InvalidOperationException(T("OpenFailed"));
                if (openReadWrite)
                    UpdateCurrentOrPendingEcmState(_config.LastDocId, false, dms.CheckOutDocument(_config.LastDocId));
            }
            catch (Exception ex)
            {
                ClearPendingEcmOpen();
                ShowEcmError(ex, T("OpenFailedPrefix"));
            }
        }

        /// <summary>
        /// Parses lines of the form "docId|title", such as "4711|Vault". Lines missing either part
        /// are skipped, and the stored order, newest first, is kept.
        /// </summary>
        private void LoadRecentEcmList()
        {
            _recentEcm.Clear();
            string raw = _config.RecentEcm ?? string.Empty;
            if (string.IsNullOrEmpty(raw)) return;
            string[] lines = raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // Splits at the first '|' only; SanitizeTitle removes '|' from titles when they
                // are saved, so a valid line yields exactly two parts.
                string[] parts = line.Split(new char[] { '|' }, 2);
                if (parts.Length != 2) continue;
                string docId = parts[0].Trim();
                string title = parts[1].Trim();
                if (string.IsNullOrEmpty(docId) || string.IsNullOrEmpty(title)) continue;
                _recentEcm.Add(new RecentEcmEntry(docId, title));
            }
        }

        /// <summary>
        /// Writes the same format LoadRecentEcmList reads, with a trailing newline after each
        /// entry, and saves the whole plugin config.
        /// </summary>
        private void SaveRecentEcmList()
        {
            StringBuilder sb = new StringBuilder();
            foreach (RecentEcmEntry e in _recentEcm)
            {
                sb.Append(e.DocId).Append("|").Append(e.Title).Append("\n");
            }
            _config.RecentEcm = sb.ToString();
            _config.Save(_host.CustomConfig);
        }

        /// <summary>
        /// Moves the document to the front of the recent list, persists the list and rebuilds the
        /// menu. The title comes from the store's location text; if the lookup fails, the document
        /// id itself is shown as the title.
        /// </summary>
        private void UpdateRecentEcm(string docId, LorvoTroClient dms)
        {
            string title = docId;
            string locAndTitle;
            if (dms.TryGetDocLocationAndTitle(docId, out locAndTitle))
            {
                title = ExtractDocTitle(locAndTitle);
            }
            title = SanitizeTitle(title);

            // Any older entry with the same id (case-insensitive) is removed first, so each
            // document appears only once.
            _recentEcm.RemoveAll(delegate (RecentEcmEntry e)
            {
                return string.Equals(e.DocId, docId, StringComparison.OrdinalIgnoreCase);
            });
            _recentEcm.Insert(0, new RecentEcmEntry(docId, title));
            if (_recentEcm.Count > RecentEcmMax)
                _recentEcm.RemoveRange(RecentEcmMax, _recentEcm.Count - RecentEcmMax);

            SaveRecentEcmList();
            RefreshRecentEcmMenuItems();
        }

        /// <summary>
        /// Keeps the text after the last backslash, so "Folder\Sub\Vault.kdbx" becomes
        /// "Vault.kdbx"; text without a backslash is returned whole.
        /// </summary>
        private static string ExtractDocTitle(string locationAndTitle)
        {
            if (string.IsNullOrEmpty(locationAndTitle)) return locationAndTitle;
            int idx = locationAndTitle.LastIndexOf('\\');
            if (idx < 0) return locationAndTitle;
            return locationAndTitle.Substring(idx + 1);
        }

        /// <summary>
        /// Line breaks and '|' are the record and field separators of the stored list, so they are
        /// replaced before a title is saved.
        /// </summary>
        private static string SanitizeTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return title;
            string t = title.Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
            return t.Trim();
        }

        /// <summary>
        /// Builds the close dialog in code with auto-sizing layouts. doSave and doCheckIn start as
        /// true and are replaced by the checkbox values only when the user confirms with OK.
        /// </summary>
        private DialogResult ShowCloseOptions(out bool doSave, out bool doCheckIn)
        {
            doSave = true;
            doCheckIn = true;

            using (Form dlg = new Form())
            {
                dlg.Text = T("TitleLorvotro");
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.Font = SystemFonts.MessageBoxFont;
                dlg.AutoScaleMode = AutoScaleMode.Font;
                dlg.AutoSize = true;
                dlg.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                Label lblText = new Label();
                lblText.Text = T("PromptCloseOptions");
                lblText.AutoSize = true;
                lblText.MaximumSize = new Size(420, 0);

                CheckBox chkSave = new CheckBox();
                chkSave.Text = T("LabelSave");
                chkSave.Checked = true;
                chkSave.AutoSize = true;

                CheckBox chkCheckIn = new CheckBox();
                chkCheckIn.Text = T("LabelCheckIn");
                chkCheckIn.Checked = true;
                chkCheckIn.AutoSize = true;

                TableLayoutPanel checks = new TableLayoutPanel();
                checks.ColumnCount = 1;
                checks.RowCount = 2;
                checks.AutoSize = true;
                checks.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                checks.Controls.Add(chkSave, 0, 0);
                checks.Controls.Add(chkCheckIn, 0, 1);

                Button btnOk = new Button();
                btnOk.Text = "OK";
                btnOk.DialogResult = DialogResult.OK;
                btnOk.AutoSize = true;

                Button btnCancel = new Button();
                btnCancel.Text = T("Cancel");
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.AutoSize = true;

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.AutoSize = true;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(0, 10, 0, 0);
                buttons.Controls.Add(btnCancel);
                buttons.Controls.Add(btnOk);

                PictureBox icon = new PictureBox();
                icon.Image = SystemIcons.Question.ToBitmap();
                icon.SizeMode = PictureBoxSizeMode.AutoSize;

                TableLayoutPanel content = new TableLayoutPanel();
                content.ColumnCount = 1;
                content.RowCount = 3;
                content.AutoSize = true;
                content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                content.Controls.Add(lblText, 0, 0);
                content.Controls.Add(checks, 0, 1);
                content.Controls.Add(buttons, 0, 2);

                TableLayoutPanel root = new TableLayoutPanel();
                root.ColumnCount = 2;
                root.RowCount = 1;
                root.AutoSize = true;
                root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                root.Padding = new Padding(12);
                root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                root.Controls.Add(icon, 0, 0);
                root.Controls.Add(content, 1, 0);

                dlg.Controls.Add(root);
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                // Owned by the main window when there is one, so the dialog centers on it and
                // stays modal to it.
                DialogResult result = dlg.ShowDialog(_host != null ? _host.MainWindow : null);
                if (result == DialogResult.OK)
                {
                    doSave = chkSave.Checked;
                    doCheckIn = chkCheckIn.Checked;
                }
                return result;
            }
        }
        /// <summary>
        /// _tempDbPath is deliberately left as it is; every caller sets it right afterwards.
        /// </summary>
        private void ResetEcmState()
        {
            _docId = null;
            _openedFromEcm = false;
            _isReadOnly = false;
            _docCheckedOut = false;
        }

        /// <summary>
        /// Called by the 400 ms timer and after a close. It acts only when the active path differs
        /// from the last one seen, and then restores the cached ECM state for that path or clears
        /// the state and persists the clear.
        /// </summary>
        private void SyncActiveDatabaseState()
        {
            string currentPath = GetCurrentDatabasePath();
            // Example: with no database open, both values are empty, PathsEqual treats them as
            // equal, and nothing happens on that tick.
            if (PathsEqual(currentPath, _activeDbPath))
                return;

            _activeDbPath = currentPath;

            if (ApplyCachedEcmState(currentPath))
                return;

            ResetEcmState();
            _tempDbPath = currentPath;
            EnsureLastEcmStatePersisted();
            UpdateToolbarIcon();
        }

        /// <summary>
        /// An empty string stands for "no active database" or an unreadable path, which keeps
        /// PathsEqual comparisons simple.
        /// </summary>
        private string GetCurrentDatabasePath()
        {
            try
            {
                PwDatabase db = _host != null ? _host.Database : null;
                if (db == null || db.IOConnectionInfo == null)
                    return string.Empty;
                return db.IOConnectionInfo.Path ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Restores the full state that MarkEcmOpened cached for this exact path, makes it the
        /// persisted last state, and returns true; it returns false without changing anything if
        /// the path was never cached.
        /// </summary>
        private bool ApplyCachedEcmState(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            EcmDbState state;
            if (!_ecmDbStates.TryGetValue(path, out state) || state == null)
                return false;

            _tempDbPath = state.TempPath;
            _docId = state.DocId;
            _openedFromEcm = true;
            _isReadOnly = state.IsReadOnly;
            _docCheckedOut = state.CheckedOut;
            EnsureLastEcmStatePersisted();
            UpdateToolbarIcon();
            return true;
        }

        /// <summary>
        /// Only ECM-backed sessions with a known temp path are cached; a later call for the same
        /// path overwrites the earlier entry.
        /// </summary>
        private void CacheCurrentEcmState()
        {
            if (!_openedFromEcm || string.IsNullOrEmpty(_tempDbPath))
                return;
            _ecmDbStates[_tempDbPath] = new EcmDbState(_docId, _tempDbPath, _isReadOnly, _docCheckedOut);
        }

        /// <summary>
        /// A null docId is stored as empty, which ApplyPendingEcmOpen treats as no pending open.
        /// </summary>
        private void SetPendingEcmOpen(string docId, bool isReadOnly, bool checkedOut)
        {
            _pendingOpenDocId = docId ?? string.Empty;
            _pendingOpenIsReadOnly = isReadOnly;
            _pendingOpenCheckedOut = checkedOut;
        }

        private void ClearPendingEcmOpen()
        {
            _pendingOpenDocId = null;
            _pendingOpenIsReadOnly = false;
            _pendingOpenCheckedOut = false;
        }

        /// <summary>
        /// The pending record and the live state are checked separately, so a call made right after
        /// FileOpened consumed the pending open still updates the live state.
        /// </summary>
        private void UpdateCurrentOrPendingEcmState(string docId, bool isReadOnly, bool checkedOut)
        {
            if (!string.IsNullOrEmpty(_pendingOpenDocId) &&
                string.Equals(_pendingOpenDocId, docId, StringComparison.OrdinalIgnoreCase))
            {
                _pendingOpenIsReadOnly = isReadOnly;
                _pendingOpenCheckedOut = checkedOut;
            }

            if (_openedFromEcm &&
                string.Equals(_docId, docId, StringComparison.OrdinalIgnoreCase))
            {
                _isReadOnly = isReadOnly;
                _docCheckedOut = checkedOut;
                CacheCurrentEcmState();
                EnsureLastEcmStatePersisted();
                UpdateToolbarIcon();
            }
        }

        /// <summary>
        /// Binds the pending document to the opened path regardless of the file name, then clears
        /// the pending open so that a later unrelated open is not mistaken for it.
        /// </summary>
        private bool ApplyPendingEcmOpen(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (string.IsNullOrEmpty(_pendingOpenDocId))
                return false;

            MarkEcmOpened(_pendingOpenDocId, path, _pendingOpenIsReadOnly, _pendingOpenCheckedOut);
            ClearPendingEcmOpen();
            return true;
        }

        /// <summary>
        /// Forgets the identity of a closed temp path, so a different file that later reuses that
        /// path is not treated as the same document.
        /// </summary>
        private void RemoveCachedEcmState(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            _ecmDbStates.Remove(path);
        }

        /// <summary>
        /// True only when KeePass reopens exactly the temp path recorded in the last session as
        /// ECM-backed; every other path skips the file-name lookup.
        /// </summary>
        private bool ShouldDetectEcmForOpenedPath(string path)
        {
            if (string.IsNullOrEmpty(path) || _config == null)
                return false;
            if (!_config.LastOpenedFromEcm)
                return false;
            if (string.IsNullOrEmpty(_config.LastDocId))
                return false;
            if (string.IsNullOrEmpty(_config.LastTempPath))
                return false;
            return PathsEqual(path, _config.LastTempPath);
        }

        private bool IsEcmAutoAllowed()
        {
            return !_ecmAutoDisabled;
        }

        /// <summary>
        /// The time and reason are stored next to the flag; ShouldAllowAutoEcm reads only the flag.
        /// </summary>
        private void DisableEcmAuto(string reason)
        {
            _ecmAutoDisabled = true;
            _ecmAutoDisabledAt = DateTime.UtcNow;
            _ecmAutoDisabledReason = reason ?? string.Empty;
        }

        /// <summary>
        /// Called only from explicit user commands: open, open recent and save to ECM.
        /// </summary>
        private void EnableEcmAuto()
        {
            _ecmAutoDisabled = false;
            _ecmAutoDisabledReason = string.Empty;
        }

        /// <summary>
        /// Counts processes with this exact name; an error while enumerating counts as "not
        /// running".
        /// </summary>
        private bool IsEcmProcessRunning()
        {
            try
            {
                return Process.GetProcessesByName("LORVOTROClient").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The disabled state is sticky: once the process is missing, every later automatic call is
        /// refused, even if the process starts, until EnableEcmAuto runs.
        /// </summary>
        private bool ShouldAllowAutoEcm(string reason)
        {
            if (!IsEcmAutoAllowed())
                return false;

            if (IsEcmProcessRunning())
                return true;

            DisableEcmAuto(reason);
            return false;
        }

        /// <summary>
        /// Sets the live state, caches it for the temp path, and writes it as the last state in one
        /// config save. Every route that links a temp file to a document id goes through this
        /// method.
        /// </summary>
        private void MarkEcmOpened(string docId, string tempPath, bool isReadOnly, bool checkedOut)
        {
            _openedFromEcm = true;
            _docId = docId;
            _isReadOnly = isReadOnly;
            _docCheckedOut = checkedOut;
            _tempDbPath = tempPath;
            CacheCurrentEcmState();
            _config.LastDocId = docId ?? "";
            _config.LastOpenedFromEcm = true;
            _config.LastTempPath = tempPath ?? "";
            _config.Save(_host.CustomConfig);
            UpdateToolbarIcon();
        }

        /// <summary>
        /// The colored icon means the active database is ECM-backed and checked out; any other
        /// state shows the gray icon.
        /// </summary>
        private void UpdateToolbarIcon()
        {
            if (_toolbarButton == null) return;
            bool isCheckedOut = _openedFromEcm && _docCheckedOut;
            _toolbarButton.Image = isCheckedOut
                ? (_toolbarIconActive ?? _menuIcon)
                : (_toolbarIconInactive ?? _menuIcon);
        }

        /// <summary>
        /// Sends the active database to the ECM. An untracked or read-only database is saved
        /// locally, imported as a new document and checked out. An editable tracked one is saved
        /// and uploaded to its existing id without check-in. All errors end in a warning instead of
        /// an exception.
        /// </summary>
        private void HandleSaveToEcm()
        {
            try
            {
                EnableEcmAuto();
                PwDatabase db = _host != null ? _host.Database : null;
                if (db == null || db.IOConnectionInfo == null)
                {
                    MessageService.ShowWarning(T("SaveSkippedPrefix"), T("NoDbOpen"));
                    return;
                }

                string path = db.IOConnectionInfo.Path ?? string.Empty;
                if (string.IsNullOrEmpty(path))
                {
                    MessageService.ShowWarning(T("SaveSkippedPrefix"), T("NoDbOpen"));
                    return;
                }

                // The active database path replaces the tracked temp path before branching, so the
                // upload always targets the file KeePass shows.
                _tempDbPath = path;
                var dms = new LorvoTroClient(_config);

                // If DB is not tracked as opened from ECM, import it (keep local file)
                if (!_openedFromEcm)
                {
                    SaveLocalDatabase(db);
                    string newId = dms.ImportDocument(_tempDbPath);
                    if (string.IsNullOrEmpty(newId))
                        throw new InvalidOperationException(T("NoDbInEcm"));
                    bool checkedOutNow = dms.CheckOutDocument(newId);
                    MarkEcmOpened(newId, _tempDbPath, false, checkedOutNow);
                    return;
                }

                // If tracked as opened but read-only, just import and keep local file
                if (_isReadOnly)
                {
                    MessageBox.Show(
                        T("PromptNotCheckedOut"),
                        T("TitleLorvotro"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    SaveLocalDatabase(db);
                    string newId = dms.ImportDocument(_tempDbPath);
                    if (string.IsNullOrEmpty(newId))
                        throw new InvalidOperationException(T("NoDbInEcm"));
                    bool checkedOutNow = dms.CheckOutDocument(newId);
                    MarkEcmOpened(newId, _tempDbPath, false, checkedOutNow);
                    return;
                }

                // Tracked as opened and editable: update via SaveDoc
                SaveLocalDatabase(db);
                if (string.IsNullOrEmpty(_docId))
                    throw new InvalidOperationException(T("NoDbInEcm"));
                string errorText;
                bool ok = dms.SaveDocByDocId(_docId, _tempDbPath, false, out errorText);
                if (!ok) throw new InvalidOperationException(errorText);
            }
            catch (Exception ex)
            {
                ShowEcmError(ex, T("SaveFailedPrefix"));
            }
        }
        /// <summary>
        /// Same lookup and marking as TryDetectEcmDocumentByFileNameWithResult, but the outcome is
        /// not reported to the caller.
        /// </summary>
        private void TryDetectEcmDocumentByFileName(string path)
        {
            if (!ShouldAllowAutoEcm("auto-detect"))
                return;
            try
            {
                LorvoTroClient.DebugPopupStatic("TryDetectEcmDocumentByFileName", string.Format(
                    "path={0}", path));
                var dms = new LorvoTroClient(_config);
                string docId;
                bool isReadOnly;
                if (!dms.TryGetDocIdByFileName(path, out docId, out isReadOnly))
                    return;
                UpdateRecentEcm(docId, dms);
                MarkEcmOpened(docId, path, isReadOnly, !isReadOnly);
                EnsureLastEcmStatePersisted();
            }
            catch (COMException ex)
            {
                DisableEcmAuto(ex.Message);
            }
            catch (Exception)
            {
                // ignore other errors
            }
        }

        /// <summary>
        /// One timer is reused for all files: a new call restarts it and resets the attempt
        /// counter, so only the most recently opened path is looked up.
        /// </summary>
        private void ScheduleEcmDetect(string path)
        {
            if (!ShouldAllowAutoEcm("auto-detect"))
                return;

            _ecmDetectPath = path;
            _ecmDetectAttempts = 0;

            if (_ecmDetectTimer == null)
            {
                _ecmDetectTimer = new Timer();
                _ecmDetectTimer.Interval = EcmDetectDelayMs;
                _ecmDetectTimer.Tick += (s, e) => EcmDetectTick();
            }

            // Stop followed by Start restarts the full 1000 ms interval even if a detection was
            // already running.
            _ecmDetectTimer.Stop();
            _ecmDetectTimer.Start();
        }

        /// <summary>
        /// The counter is raised before the lookup, so the third tick is the last: it runs the
        /// lookup and then stops the timer whether or not a document was found.
        /// </summary>
        private void EcmDetectTick()
        {
            _ecmDetectAttempts++;

            if (!ShouldAllowAutoEcm("auto-detect"))
            {
                _ecmDetectTimer.Stop();
                return;
            }

            if (TryDetectEcmDocumentByFileNameWithResult(_ecmDetectPath))
            {
                _ecmDetectTimer.Stop();
                return;
            }

            if (_ecmDetectAttempts >= EcmDetectMaxAttempts)
            {
                _ecmDetectTimer.Stop();
            }
        }

        /// <summary>
        /// Asks the ECM client which document the opened file belongs to, and on a hit records it
        /// in the recent list and as the live state. A COM error switches automatic calls off; any
        /// other error just counts as no hit.
        /// </summary>
        private bool TryDetectEcmDocumentByFileNameWithResult(string path)
        {
            if (!ShouldAllowAutoEcm("auto-detect"))
                return false;
            try
            {
                var dms = new LorvoTroClient(_config);
                string docId;
                bool isReadOnly;
                if (!dms.TryGetDocIdByFileName(path, out docId, out isReadOnly))
                    return false;
                UpdateRecentEcm(docId, dms);
                // A read-only hit is treated as not checked out, and an editable hit as checked
                // out, so the toolbar icon follows the lookup result.
                MarkEcmOpened(docId, path, isReadOnly, !isReadOnly);
                EnsureLastEcmStatePersisted();
                return true;
            }
            catch (COMException ex)
            {
                DisableEcmAuto(ex.Message);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any COMException is treated as a lost connection: automatic calls are turned off and a
        /// generic connection message is shown. Other errors show their localized message.
        /// </summary>
        private void ShowEcmError(Exception ex, string prefix)
        {
            if (ex is COMException)
            {
                DisableEcmAuto(ex.Message);
                MessageService.ShowWarning(prefix, T("EcmConnectionFailed"));
                return;
            }
            MessageService.ShowWarning(prefix, LocalizeError(ex.Message));
        }

        /// <summary>
        /// Handles a failed save-with-check-in during close. Errors of any other kind are rethrown
        /// so the caller cancels the close. For the not-checked-in error, Cancel keeps the database
        /// open, Yes imports the temp file as a new document, and No lets the close go ahead
        /// without an upload.
        /// </summary>
        private bool HandleCheckInFailed(string errorText, PwDatabase db, LorvoTroClient dms)
        {
            if (!IsNotCheckedInError(errorText))
                throw new InvalidOperationException(errorText);

            DialogResult dr = MessageBox.Show(
                T("PromptNotCheckedInSave"),
                T("TitleLorvotro"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (dr == DialogResult.Cancel)
                return false;

            if (dr == DialogResult.Yes)
            {
                SaveLocalDatabase(db);
                string newId = dms.ImportDocument(_tempDbPath);
                if (string.IsNullOrEmpty(newId))
                    throw new InvalidOperationException(T("NoDbInEcm"));
                _docId = newId;
                _openedFromEcm = true;
                _isReadOnly = false;
                _docCheckedOut = false;
                UpdateToolbarIcon();
            }

            return true;
        }

        /// <summary>
        /// Recognizes the failure by a case-insensitive substring of the English error text; null
        /// or empty text never matches.
        /// </summary>
        private static bool IsNotCheckedInError(string errorText)
        {
            if (string.IsNullOrEmpty(errorText)) return false;
            return errorText.IndexOf("Document was not checked in", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The languages T has strings for; En is also the fallback for every other culture.
        /// </summary>
        private enum UiLang
        {
            En,
            De,
            Nl,
            Fr,
            Es
        }

        /// <summary>
        /// One entry of the recent list; both values are immutable after construction, and
        /// UpdateRecentEcm replaces the entry instead of editing it.
        /// </summary>
        private sealed class RecentEcmEntry
        {
            public string DocId { get; private set; }
            public string Title { get; private set; }
            public RecentEcmEntry(string docId, string title)
            {
                DocId = docId;
                Title = title;
            }
        }

        /// <summary>
        /// Snapshot of one ECM-backed temp file, created by CacheCurrentEcmState and used to
        /// restore the live fields when that file becomes active again.
        /// </summary>
        private sealed class EcmDbState
        {
            public string DocId { get; private set; }
            public string TempPath { get; private set; }
            public bool IsReadOnly { get; private set; }
            public bool CheckedOut { get; private set; }

            public EcmDbState(string docId, string tempPath, bool isReadOnly, bool checkedOut)
            {
                DocId = docId;
                TempPath = tempPath;
                IsReadOnly = isReadOnly;
                CheckedOut = checkedOut;
            }
        }
    }
}
