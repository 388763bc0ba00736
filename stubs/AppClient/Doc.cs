// Stand-in for the CC ECM client's COM class AppClient.Doc: saves, checks out and checks in documents of the
// store on disk (Store.cs) and looks them up by their temp file.
using System.IO;
using System.Runtime.InteropServices;

namespace AppClient
{
    [ProgId("AppClient.Doc")]
    public class Doc : ClientObject
    {
        /// <summary>Stores the file as the content of a checked-out document, and checks it in when asked.</summary>
        public int SaveDocByDocID(ref string docId, ref string fileName, ref bool isCheckIn)
        {
            Document d = Store.Find(docId);
            if (d == null)
                LastErrorText = "Unknown document: " + docId;
            else if (!d.CheckedOut)
                LastErrorText = "Document was not checked in: document " + docId + " is not checked out.";
            else
            {
                File.Copy(fileName, d.ContentPath, true);
                d.CheckedOut = !isCheckIn;
                Store.Write(d);
                return 1;
            }
            return 0;
        }

        public int CheckOutDocument(ref string docId, ref int errNo, ref string errText)
        {
            return SetCheckedOut(docId, true, ref errNo, ref errText);
        }

        public int CheckInDocument(ref string docId, ref int errNo, ref string errText)
        {
            return SetCheckedOut(docId, false, ref errNo, ref errText);
        }

        private static int SetCheckedOut(string docId, bool checkedOut, ref int errNo, ref string errText)
        {
            Document d = Find(docId, ref errNo, ref errText);
            if (d == null) return 0;
            if (d.CheckedOut == checkedOut)
            {
                errNo = 2;
                errText = checkedOut ? "Document is already checked out." : "Document is not checked out.";
                return 0;
            }
            d.CheckedOut = checkedOut;
            Store.Write(d);
            return 1;
        }

        public int GetDocLocationAndTitle(ref string docId, ref string location, ref int errNo, ref string errText)
        {
            Document d = Find(docId, ref errNo, ref errText);
            if (d == null) return 0;
            location = d.Location;
            return 1;
        }

        private static Document Find(string docId, ref int errNo, ref string errText)
        {
            Document d = Store.Find(docId);
            if (d == null)
            {
                errNo = 1;
                errText = "Unknown document: " + docId;
            }
            return d;
        }

        public int GetDocIdByFileNameB(ref string fileName, ref string docId, ref bool readOnly, ref int version, ref int errNo, ref string errText)
        {
            Document d = Store.FindByFile(fileName);
            if (d == null)
            {
                errNo = 1;
                errText = "No document for file: " + fileName;
                return 0;
            }
            docId = d.Id;
            readOnly = !d.CheckedOut;
            return 1;
        }

        /// <summary>The client's variant that reports the read-only flag as a number.</summary>
        public int GetDocIdByFileNameB(ref string fileName, ref string docId, ref int readOnly, ref int version, ref int errNo, ref string errText)
        {
            bool ro = false;
            int rc = GetDocIdByFileNameB(ref fileName, ref docId, ref ro, ref version, ref errNo, ref errText);
            readOnly = ro ? 1 : 0;
            return rc;
        }
    }
}
