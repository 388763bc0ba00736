// Stand-in for the CC ECM document store: a folder on disk ($LORVOTRO_STORE, default ~/LorvoTroStore)
// with one folder a document, holding its content and a meta file (title, storage folder, checked-out flag,
// path of its temp copy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AppClient
{
    public sealed class Document
    {
        public string Id;
        public string Title;
        public string Folder;
        public bool CheckedOut;
        public string TempPath = "";

        public string ContentPath { get { return Path.Combine(Store.Root, Id, "content"); } }

        /// <summary>"folder\title", with backslashes as the client writes them.</summary>
        public string Location { get { return (Folder + "\\" + Title).Replace('/', '\\').TrimStart('\\'); } }
    }

    public static class Store
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("LORVOTRO_STORE");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LorvoTroStore");
                return root;
            }
        }

        /// <summary>The client's temp folder, where documents are copied to be opened.</summary>
        public static string TempRoot { get { return Path.Combine(Path.GetTempPath(), "ccdms"); } }

        public static List<Document> All()
        {
            if (!Directory.Exists(Root)) return new List<Document>();
            return Directory.GetDirectories(Root).Select(d => Find(Path.GetFileName(d)))
                .Where(d => d != null).OrderBy(d => int.Parse(d.Id)).ToList();
        }

        /// <summary>The document with this id, or null when there is none.</summary>
        public static Document Find(string id)
        {
            int n;
            if (!int.TryParse(id, out n) || n.ToString() != id) return null;
            string meta = Path.Combine(Root, id, "meta");
            if (!File.Exists(meta)) return null;
            string[] lines = File.ReadAllLines(meta);
            return new Document { Id = id, Title = lines[0], Folder = lines[1], CheckedOut = lines[2] == "1", TempPath = lines[3] };
        }

        public static void Write(Document d)
        {
            File.WriteAllLines(Path.Combine(Root, d.Id, "meta"),
                new[] { d.Title, d.Folder, d.CheckedOut ? "1" : "0", d.TempPath });
        }

        /// <summary>Stores a copy of the file as a new, checked-in document.</summary>
        public static Document Add(string fileName, string title, string folder)
        {
            int id = All().Select(d => int.Parse(d.Id)).DefaultIfEmpty(0).Max() + 1;
            var doc = new Document { Id = id.ToString(), Title = title, Folder = folder };
            Directory.CreateDirectory(Path.Combine(Root, doc.Id));
            File.Copy(fileName, doc.ContentPath);
            Write(doc);
            return doc;
        }

        /// <summary>Copies the document's content to its temp file under the ccdms folder and returns its path.</summary>
        public static string CopyToTemp(Document d)
        {
            string dir = Path.Combine(TempRoot, d.Id);
            Directory.CreateDirectory(dir);
            d.TempPath = Path.Combine(dir, d.Title);
            File.Copy(d.ContentPath, d.TempPath, true);
            Write(d);
            return d.TempPath;
        }

        /// <summary>The document whose temp copy is this file, given by its full path or bare name.</summary>
        public static Document FindByFile(string fileName)
        {
            bool bare = Path.GetFileName(fileName) == fileName;
            return All().FirstOrDefault(d => d.TempPath != "" &&
                (bare ? Path.GetFileName(d.TempPath) == fileName : Path.GetFullPath(fileName) == d.TempPath));
        }
    }
}
