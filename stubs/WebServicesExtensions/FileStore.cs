// Stand-in for the host framework's file store: reads files with the allowed endings from
// below a root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SELVANO.VelveTo.WebServicesExtensions
{
    public enum FileStoreMode { directory }

    public class FileStore
    {
        private string rootPath;
        private List<string> fileEndings;

        public FileStore(string rootPath, List<string> fileEndings, FileStoreMode mode, bool readOnly)
        {
            this.rootPath = getFullPath(rootPath);
            this.fileEndings = fileEndings;
        }

        /// <summary>
        /// A relative path is taken from the application's base directory.
        /// </summary>
        public static string getFullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        public byte[] getFileAsByteArray(string name)
        {
            string root = rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, (name ?? "").TrimStart('/', '\\')));
            if (!path.StartsWith(root))
                throw new ContextException("File is outside the file store", "File", name);
            if (!fileEndings.Any(e => path.EndsWith("." + e, StringComparison.OrdinalIgnoreCase)))
                throw new ContextException("File type is not allowed in the file store", "File", name);
            if (!File.Exists(path))
                throw new ContextException("File was not found in the file store", "File", name);
            return File.ReadAllBytes(path);
        }
    }
}
