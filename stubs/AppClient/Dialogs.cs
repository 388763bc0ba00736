// Stand-in for the CC ECM client's COM class AppClient.Dialogs: chooses, imports and opens documents of the
// store on disk (Store.cs) with small dialogs of its own.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace AppClient
{
    [ProgId("AppClient.Dialogs")]
    public class Dialogs : ClientObject
    {
        /// <summary>Lets the user choose a document and copies it to its temp file; non-zero when one was chosen.</summary>
        public int GetDocumentD(ref string folderId, ref string filePath, ref string title, ref bool cancelled,
            ref bool isReadOnly, ref string docId, ref bool useDefault, ref bool createFolder, ref bool askCheckOut)
        {
            Document d = Choose();
            cancelled = d == null;
            if (d == null) return 0;
            filePath = Store.CopyToTemp(d);
            title = d.Title;
            docId = d.Id;
            isReadOnly = !d.CheckedOut;
            return 1;
        }

        /// <summary>Stores a copy of the file as a new document and returns its id; empty when cancelled.</summary>
        public string ImportDocumentF(ref string fileName, ref string title, ref string path, ref bool useDefault,
            ref bool askAddPath, ref bool createFolder, ref bool askCheckInExisting)
        {
            string folder = "KeePass";
            if (askAddPath)
            {
                folder = Interaction.InputBox("Storage folder in CC ECM:", "CC ECM", folder);
                if (folder.Length == 0) return string.Empty;
            }
            title = Path.GetFileName(fileName);
            path = folder;
            return Store.Add(fileName, title, folder).Id;
        }

        /// <summary>Copies the document to its temp file and opens that in the associated program, KeePass.</summary>
        public bool OpenDocument(string docId, short windowState, bool isReadOnly)
        {
            Document d = Store.Find(docId);
            if (d == null)
            {
                LastErrorText = "Unknown document: " + docId;
                return false;
            }
            string file = Store.CopyToTemp(d);
            // KeePass started with a path hands it to the instance that is already running.
            Process.Start(Assembly.GetEntryAssembly().Location, "\"" + file + "\"");
            return true;
        }

        private static Document Choose()
        {
            var docs = Store.All();
            if (docs.Count == 0) return null;
            using (var form = new Form())
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                foreach (Document d in docs)
                    list.Items.Add(d.Id + ": " + d.Location + (d.CheckedOut ? " (checked out)" : ""));
                list.SelectedIndex = 0;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Text = "CC ECM - Choose document";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Controls.AddRange(new Control[] { list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                list.DoubleClick += delegate { form.DialogResult = DialogResult.OK; };
                return form.ShowDialog() == DialogResult.OK ? docs[list.SelectedIndex] : null;
            }
        }
    }
}
