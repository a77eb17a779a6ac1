#region Using

using System;
using System.IO;

using X360Lib.FileSystems.STFS;

#endregion

namespace X360Lib.Example
{
    /// <summary>
    /// Copies files into a package, creating it when it doesn't exist, and lists the package's files.
    /// </summary>
    public static class Program
    {
        #region Functions

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: PACKAGE FILE...");
                return 1;
            }

            STFSContentPackage package = File.Exists(args[0]) ? new STFSContentPackage(args[0]) : STFSContentPackage.Create(args[0]);
            if (!package.IsValid)
            {
                Console.WriteLine(args[0] + " is not a STFS package.");
                return 1;
            }

            for (int i = 1; i < args.Length; i++)
            {
                byte[] data = File.ReadAllBytes(args[i]);
                using (STFSDirentStream stream = package.GetDirentStream(Path.GetFileName(args[i]), true))
                {
                    stream.SetLength(data.Length);
                    stream.Write(data, 0, data.Length);
                }
            }
            package.Save();

            package = new STFSContentPackage(args[0]);
            foreach (STFSDirectoryEntry entry in package.DirectoryEntries)
                if (entry.IsValidEntry && !entry.IsDirectory)
                    Console.WriteLine(package.GetFullDirentPath(entry) + " " + entry.FileSize);
            return 0;
        }

        #endregion
    }
}
