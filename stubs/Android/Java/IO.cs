// Stands in for Java.IO (File, IOException): a file path on the machine's file system.
using System;
using System.IO;
using System.Linq;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException()
        {
        }

        public IOException(string message) : base(message)
        {
        }
    }

    public class File : Java.Lang.Object
    {
        private readonly string path;

        public File(string pathname)
        {
            path = pathname;
        }

        public File(File parent, string child)
        {
            path = System.IO.Path.Combine(parent.path, child);
        }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);

        public string Path => path;

        public string Name => System.IO.Path.GetFileName(path);

        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);

        public bool Mkdir()
        {
            if (Exists())
            {
                return false;
            }
            // Directory.CreateDirectory also creates every missing parent directory, whereas
            // Java's mkdir returns false when a parent is missing.
            Directory.CreateDirectory(path);
            return true;
        }

        public bool Delete()
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
                return true;
            }
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
                return true;
            }
            return false;
        }

        public File[] ListFiles()
        {
            if (!Directory.Exists(path))
            {
                return null;
            }
            return Directory.EnumerateFileSystemEntries(path).Select(p => new File(p)).ToArray();
        }

        public override string ToString() => path;
    }
}
