/*
 * Wraps a late-bound COM document store in a small .NET API. Each public method creates a fresh
 * COM object through CreateCom, makes one call on it with ref arguments, interprets the result,
 * and releases the object in a finally block. No COM object or other mutable state is kept between
 * calls, so the public methods can be called in any order. Failures surface differently per
 * method: some throw InvalidOperationException, SaveDocByDocId returns false with an error text,
 * and the Try methods and ImportDocument report failure through false or empty results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TordaNor
{
    internal sealed class LorvoTroClient
    {
        /// <summary>
        /// Both ProgIds are resolved by CreateCom: the Doc object serves saving, check-in/out and
        /// document lookups, while the Dialogs object serves GetDocument, ImportDocument and
        /// OpenDocument.
        /// </summary>
        private const string ProgIdDoc = "AppClient.Doc";
        private const string ProgIdDialogs = "AppClient.Dialogs";

        private const bool DebugPopups = false;
        private const string DebugTitle = "CC ECM Debug";

        /// <summary>
        /// Only GetDocument reads this, and only for FolderId.
        /// </summary>
        private readonly LorvoTroConfig _config;

        public LorvoTroClient(LorvoTroConfig config)
        {
            // Rejecting null here guarantees _config is never null in the other methods.
            if (config == null) throw new ArgumentNullException("config");
            _config = config;
        }

        /// <summary>
        /// Calls GetDocumentD with nine ref arguments, seeded with the configured folder, and
        /// builds the result from the path, title and id the callee writes back. A returned result
        /// therefore always has a non-empty file path, because every other outcome throws.
        /// </summary>
        public LorvoTroGetResult GetDocument()
        {
            dynamic dialogs = null;
            try
            {
                dialogs = CreateDialogsCom();

                DebugPopup("GetDocumentD", "Call");

                // A null FolderId becomes an empty string so the ref argument always carries a
                // string value.
                var folderId = _config.FolderId ?? string.Empty;
                var title = string.Empty;
                var filePath = string.Empty;
                var isReadOnly = false;
                var cancelled = false;
                var docId = string.Empty;

                // These flags go in with fixed values; anything the callee writes back into them
                // is ignored.
                var useDefault = false;
                var createFolder = false;
                var askCheckOut = true;

                int rc = dialogs.GetDocumentD(
                    ref folderId, ref filePath, ref title, ref cancelled, ref isReadOnly, ref docId,
                    ref useDefault, ref createFolder, ref askCheckOut);

                DebugPopup("GetDocumentD", string.Format("rc={0}\nfile={1}\ndocId={2}\ncancelled={3}", rc, filePath, docId, cancelled));

                // Any one condition is enough to throw: for example rc=1 with cancelled=false but
                // an empty filePath still fails.
                if (rc == 0 || cancelled || string.IsNullOrEmpty(filePath))
                    throw new InvalidOperationException("No database stored in CC ECM.");

                return new LorvoTroGetResult(filePath, title, docId);
            }
            finally
            {
                // This runs on the exception path too, and a null left by a failed CreateCom is
                // skipped by ReleaseComObject.
                ReleaseComObject(dialogs);
            }
        }

        /// <summary>
        /// errorText is always assigned: it is empty on success, and on failure it holds the COM
        /// error text or a generic message naming fileName. docId and fileName are passed by ref,
        /// but anything the callee writes back stays in the local parameters.
        /// </summary>
        public bool SaveDocByDocId(string docId, string fileName, bool isCheckIn, out string errorText)
        {
            dynamic doc = null;
            errorText = string.Empty;

            try
            {
                doc = CreateDocCom();

                DebugPopup("SaveDocByDocID", string.Format("Call\ndocId={0}\nfile={1}\nisCheckIn={2}", docId, fileName, isCheckIn));

                int rc = doc.SaveDocByDocID(ref docId, ref fileName, ref isCheckIn);

                // TryGetErrorText is evaluated here even on success; it swallows its own
                // exceptions, so it cannot break the save.
                DebugPopup("SaveDocByDocID", string.Format(
                    "rc={0}\ndocId={1}\nfile={2}\nisCheckIn={3}\nlastError={4}",
                    rc, docId, fileName, isCheckIn, TryGetErrorText(doc)));

                if (rc == 0)
                {
                    errorText = TryGetErrorText(doc);
                    if (string.IsNullOrEmpty(errorText))
                        errorText = string.Format("Error while saving document: {0}", fileName);

                    DebugPopup("SaveDocByDocID", string.Format("error={0}", errorText));
                    return false;
                }

                return true;
            }
            finally
            {
                ReleaseComObject(doc);
            }
        }

        /// <summary>
        /// No return code is checked here, so an empty string (including a null id from the callee)
        /// is the only failure signal.
        /// </summary>
        public string ImportDocument(string fileName)
        {
            dynamic dialogs = null;
            try
            {
                dialogs = CreateDialogsCom();

                DebugPopup("ImportDocumentF", string.Format("Call\nfile={0}", fileName));

                var title = string.Empty;
                var path = string.Empty;
                var useDefault = false;
                var askAddPath = true;
                var createFolder = false;
                var askCheckInExisting = false;

                string docId = dialogs.ImportDocumentF(ref fileName, ref title, ref path, ref useDefault, ref askAddPath, ref createFolder, ref askCheckInExisting);

                DebugPopup("ImportDocumentF", string.Format("docId={0}\npath={1}\nlastError={2}", docId, path, TryGetErrorText(dialogs)));

                return docId ?? string.Empty;
            }
            finally
            {
                ReleaseComObject(dialogs);
            }
        }

        private static object CreateDocCom()
        {
            return CreateCom(ProgIdDoc);
        }

        private static object CreateDialogsCom()
        {
            return CreateCom(ProgIdDialogs);
        }

        /// <summary>
        /// Where the runtime has no COM activation (Mono), the object is created through Visual
        /// Basic's CreateObject, which finds a class by its ProgId attribute.
        /// </summary>
        private static object CreateCom(string progId)
        {
            // With throwOnError set, an unregistered ProgId throws from GetTypeFromProgID and
            // propagates; only NotImplementedException switches to the fallback.
            Type t;
            try
            {
                t = Type.GetTypeFromProgID(progId, true);
            }
            catch (NotImplementedException)
            {
                return Microsoft.VisualBasic.Interaction.CreateObject(progId);
            }
            return Activator.CreateInstance(t);
        }

        /// <summary>
        /// Reads the LastErrorText property first, then falls back to calling GetLastErrorText with
        /// a ref buffer when the property is empty or throws. Returns an empty string for a null
        /// object or when both attempts fail, and never throws.
        /// </summary>
        private static string TryGetErrorText(dynamic com)
        {
            if (com == null)
                return string.Empty;

            try
            {
                string text = com.LastErrorText;
                if (!string.IsNullOrEmpty(text))
                    return text;
            }
            catch
            {
            }

            try
            {
                string refText = string.Empty;
                com.GetLastErrorText(ref refText);

                return refText ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops the runtime wrapper's reference count to zero, so the COM
        /// object is freed now rather than at garbage collection; the object must not be used
        /// afterwards. Non-COM objects are skipped because that call throws ArgumentException for
        /// them.
        /// </summary>
        private static void ReleaseComObject(object com)
        {
            if (com == null) return;
            if (!Marshal.IsComObject(com)) return;
            Marshal.FinalReleaseComObject(com);
        }

        /// <summary>
        /// Calls OpenDocument by reflection, passing string, short and bool by value in an object
        /// array. The return value must be a boxed bool; any other type makes the cast throw.
        /// </summary>
        public bool OpenDocument(string docId, short windowState, bool isReadOnly)
        {
            object dialogs = null;
            try
            {
                dialogs = CreateDialogsCom();

                DebugPopup("OpenDocument", string.Format("Call\ndocId={0}\nwindowState={1}\nisReadOnly={2}", docId, windowState, isReadOnly));

                var rcObj = dialogs.GetType().InvokeMember(
                    "OpenDocument",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    dialogs,
                    new object[] { docId, windowState, isReadOnly }
                );

                var ok = (bool)rcObj;
                DebugPopup("OpenDocument", string.Format("ok={0}", ok));
                return ok;
            }
            finally
            {
                ReleaseComObject(dialogs);
            }
        }

        /// <summary>
        /// Returns true only when the return value counts as success under IsComSuccess and the
        /// location text is non-empty. errNo and errText are shown only in the debug message.
        /// </summary>
        public bool TryGetDocLocationAndTitle(string docId, out string locationAndTitle)
        {
            dynamic doc = null;
            locationAndTitle = string.Empty;

            try
            {
                doc = CreateDocCom();

                var docIdArg = docId ?? string.Empty;
                var loc = string.Empty;
                var errNo = 0;
                var errText = string.Empty;

                DebugPopup("GetDocLocationAndTitle", string.Format("Call\ndocId={0}", docId));

                object rcObj = doc.GetDocLocationAndTitle(ref docIdArg, ref loc, ref errNo, ref errText);

                DebugPopup("GetDocLocationAndTitle", string.Format("rc={0}\nlocation={1}\nerr={2}:{3}", rcObj, loc, errNo, errText));

                if (!IsComSuccess(rcObj)) return false;
                locationAndTitle = loc ?? string.Empty;
                return !string.IsNullOrEmpty(locationAndTitle);
            }
            finally
            {
                ReleaseComObject(doc);
            }
        }

        /// <summary>
        /// Tries each path candidate in turn, calling the bool-typed variant first and the
        /// int-typed variant only when the first returns false; the first non-empty id wins. For
        /// example, "C:\data\a.db" yields the candidates "C:\data\a.db", "a.db" and "C:\data\a.db".
        /// An empty candidate list returns false without any call.
        /// </summary>
        public bool TryGetDocIdByFileName(string fileName, out string docId, out bool isReadOnly)
        {
            object doc = null;
            docId = string.Empty;
            isReadOnly = false;

            try
            {
                doc = CreateDocCom();
                var candidates = BuildFileNameCandidates(fileName);
                foreach (var candidate in candidates)
                {
                    if (string.IsNullOrEmpty(candidate)) continue;

                    DebugPopup("GetDocIdByFileNameB", string.Format("Call\nfile={0}", candidate));

                    // Variant A: VBS-style parameters -> (DocID As String, ReadOnly As Boolean, ...)
                    if (TryGetDocIdByFileNameWithBool(doc, candidate, out docId, out isReadOnly))
                    {
                        DebugPopup("GetDocIdByFileNameB", string.Format("docId={0}\nreadOnly={1}", docId, isReadOnly));
                        return true;
                    }

                    // Variant B: C++ prototype uses ReadOnly as I2 (int)
                    if (TryGetDocIdByFileNameWithInt(doc, candidate, out docId, out isReadOnly))
                    {
                        DebugPopup("GetDocIdByFileNameB", string.Format("docId={0}\nreadOnly={1}", docId, isReadOnly));
                        return true;
                    }
                }

                DebugPopup("GetDocIdByFileNameB", "No match");
                return false;
            }
            finally
            {
                ReleaseComObject(doc);
            }
        }

        /// <summary>
        /// The outputs are reset first so that every false return leaves an empty id and false.
        /// </summary>
        private static bool TryGetDocIdByFileNameWithBool(dynamic com, string candidate, out string docId, out bool isReadOnly)
        {
            docId = string.Empty;
            isReadOnly = false;
            var fileName = candidate;
            var outDocId = string.Empty;
            var outReadOnly = false;
            var errNo = 0;
            var ver = 0;
            var errText = string.Empty;

            object rcObj = com.GetDocIdByFileNameB(ref fileName, ref outDocId, ref outReadOnly, ref ver, ref errNo, ref errText);

            DebugPopup("GetDocIdByFileNameB", string.Format("rc={0}\nerror={1}:{2}\nversion={3}", rcObj, errNo, errText, ver));

            if (!IsComSuccess(rcObj)) return false;
            if (string.IsNullOrEmpty(outDocId)) return false;

            docId = outDocId;
            isReadOnly = outReadOnly;
            return true;
        }

        /// <summary>
        /// Any nonzero value counts as read-only: for example -1 (VARIANT_TRUE) or 1 gives true,
        /// and only 0 gives false.
        /// </summary>
        private static bool TryGetDocIdByFileNameWithInt(dynamic com, string candidate, out string docId, out bool isReadOnly)
        {
            docId = string.Empty;
            isReadOnly = false;
            var fileName = candidate;
            var outDocId = string.Empty;
            var outReadOnly = 0;
            var errNo = 0;
            var ver = 0;
            var errText = string.Empty;

            object rcObj = com.GetDocIdByFileNameB(ref fileName, ref outDocId, ref outReadOnly, ref ver, ref errNo, ref errText);

            DebugPopup("GetDocIdByFileNameB", string.Format("rc={0}\nerror={1}:{2}\nversion={3}", rcObj, errNo, errText, ver));

            if (!IsComSuccess(rcObj)) return false;
            if (string.IsNullOrEmpty(outDocId)) return false;

            docId = outDocId;
            isReadOnly = (outReadOnly != 0);
            return true;
        }

        /// <summary>
        /// A bool is taken as is, and an int or short counts as success when nonzero. Any other
        /// non-null object also counts as success, and null counts as failure. For example,
        /// (short)-1 gives true, (int)0 gives false and "x" gives true.
        /// </summary>
        private static bool IsComSuccess(object rcObj)
        {
            if (rcObj is bool) return (bool)rcObj;
            if (rcObj is int) return ((int)rcObj) != 0;
            if (rcObj is short) return ((short)rcObj) != 0;
            return rcObj != null;
        }

        /// <summary>
        /// Null or empty input yields an empty array. Otherwise the result is the full path, the
        /// bare file name and the input as given, in that order.
        /// </summary>
        private static string[] BuildFileNameCandidates(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return new string[0];

            string full = fileName;
            try
            {
                // GetFullPath throws on invalid path input, and in that case the original string
                // is used as the full path.
                full = Path.GetFullPath(fileName);
            }
            catch
            {
                // Ignore and keep original path.
            }

            var name = Path.GetFileName(fileName);
            // This comparison is case-insensitive. Equality happens when the input is a bare name
            // and GetFullPath failed, and then only that single candidate is returned.
            if (string.Equals(full, name, StringComparison.OrdinalIgnoreCase))
                return new[] { full };

            return new[] { full, name, fileName };
        }

        internal static void DebugPopupStatic(string action, string message)
        {
        }

        private static void DebugPopup(string action, string message)
        {
            DebugPopupStatic(action, message);
        }

        /// <summary>
        /// Never returns false: an rc of 0 throws with "errNo: errText", for example "5: some
        /// text", and every other rc returns true.
        /// </summary>
        public bool CheckOutDocument(string docId)
        {
            dynamic doc = null;
            try
            {
                doc = CreateDocCom();

                DebugPopup("CheckOutDocument", string.Format("Call\ndocId={0}", docId));

                var errNo = 0;
                var errText = string.Empty;

                int rc = doc.CheckOutDocument(ref docId, ref errNo, ref errText);

                DebugPopup("CheckOutDocument", string.Format("rc={0}\nerr={1}:{2}", rc, errNo, errText));

                if (rc == 0)
                    throw new InvalidOperationException(string.Format("{0}: {1}", errNo, errText));

                return true;
            }
            finally
            {
                ReleaseComObject(doc);
            }
        }

        /// <summary>
        /// Follows the same contract as CheckOutDocument: an rc of 0 throws with the COM error
        /// number and text, otherwise the method returns true.
        /// </summary>
        public bool CheckInDocument(string docId)
        {
            dynamic doc = null;
            try
            {
                doc = CreateDocCom();

                DebugPopup("CheckInDocument", string.Format("Call\ndocId={0}", docId));

                var errNo = 0;
                var errText = string.Empty;

                int rc = doc.CheckInDocument(ref docId, ref errNo, ref errText);

                DebugPopup("CheckInDocument", string.Format("rc={0}\nerr={1}:{2}", rc, errNo, errText));

                if (rc == 0)
                    throw new InvalidOperationException(string.Format("{0}: {1}", errNo, errText));

                return true;
            }
            finally
            {
                ReleaseComObject(doc);
            }
        }
    }
}
