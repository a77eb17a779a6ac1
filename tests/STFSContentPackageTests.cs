#region Using

using System;
using System.IO;
using System.Linq;

using X360Lib.FileSystems.STFS;
using Xunit;

#endregion

namespace X360Lib.Tests
{
    /// <summary>
    /// Runs each job of a STFS container through the package class, saving and reopening it.
    /// </summary>
    public class STFSContentPackageTests
    {
        #region Functions

        private static string NewPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stfs");
        }

        private static byte[] Pattern(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        private static void WriteFile(STFSContentPackage package, string path, byte[] data)
        {
            using (STFSDirentStream stream = package.GetDirentStream(path, true))
                stream.Write(data, 0, data.Length);
        }

        private static byte[] ReadFile(STFSContentPackage package, string path)
        {
            MemoryStream copy = new MemoryStream();
            package.GetDirentStream(path).CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void CreateGivesAnEmptyPackageThatReopensFromFileAndStream()
        {
            string path = NewPath();
            STFSContentPackage.Create(path);

            STFSContentPackage package = new STFSContentPackage(path);
            Assert.True(package.IsValid);
            Assert.Equal(PackageTypes.Console_Signed, package.PackageType);
            Assert.Empty(package.DirectoryEntries);

            STFSContentPackage fromStream = new STFSContentPackage(new MemoryStream(File.ReadAllBytes(path)));
            Assert.True(fromStream.IsValid);
            Assert.Equal(PackageTypes.Console_Signed, fromStream.PackageType);
        }

        [Fact]
        public void AFileThatIsNotAPackageIsInvalid()
        {
            string path = NewPath();
            File.WriteAllBytes(path, new byte[0x10000]);
            Assert.False(new STFSContentPackage(path).IsValid);
        }

        [Fact]
        public void NestedDirectoriesAndFilesListAfterReopening()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            package.CreateDirectory(@"saves\slot2");
            package.CreateFile(@"saves\slot1\data.bin");
            package.CreateFile("root.txt");
            package.Save();

            package = new STFSContentPackage(path);
            Assert.Equal(new[] { "saves" }, package.GetDirentDirectories("").Select(d => d.FileName));
            Assert.Equal(new[] { "root.txt" }, package.GetDirentFiles("").Select(d => d.FileName));
            Assert.Equal(new[] { "slot2", "slot1" }, package.GetDirentDirectories(@"\saves").Select(d => d.FileName));
            Assert.Equal(new[] { "data.bin" }, package.GetDirentFiles(@"saves\slot1").Select(d => d.FileName));
            Assert.Empty(package.GetDirentFiles(@"saves\slot2"));
            Assert.True(package.GetDirent(@"saves\slot1").IsDirectory);
            Assert.False(package.GetDirent(@"saves\slot1\data.bin").IsDirectory);
            Assert.True(package.FileExists(@"saves\slot1\data.bin"));
            Assert.False(package.FileExists(@"saves\slot1\other.bin"));
            Assert.True(package.DirectoryExists(@"saves\slot1\"));
            Assert.False(package.DirectoryExists(@"games\slot1\"));
            Assert.True(package.DirectoryExists("saves"));
            Assert.False(package.DirectoryExists(@"saves\slot3"));
            Assert.False(package.FileExists(@"games\root.txt"));
            STFSDirectoryEntry data = package.GetDirent(@"saves\slot1\data.bin");
            data.UnknownAttribute = true;
            Assert.Equal("data.bin", data.FileName);
            Assert.True(data.UnknownAttribute);
            Assert.Null(package.GetDirent(@"saves\slot3"));
        }

        [Fact]
        public void BytesWrittenReadBackAfterReopeningFromFileAndStream()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            byte[] small = Pattern(0x2801);
            byte[] large = Pattern(200 * 0x1000 + 7);
            WriteFile(package, @"a\small.bin", small);
            WriteFile(package, "large.bin", large);
            package.Save();

            package = new STFSContentPackage(path);
            Assert.Equal(small, ReadFile(package, @"a\small.bin"));
            Assert.Equal(large, ReadFile(package, "large.bin"));
            Assert.Equal(3, package.GetDirent(@"a\small.bin").TotalBlocksAllocated);
            Assert.Null(package.GetDirentStream("missing.bin"));

            MemoryStream memory = new MemoryStream();
            memory.Write(File.ReadAllBytes(path));
            package = new STFSContentPackage(memory);
            byte[] more = Pattern(0x1800);
            WriteFile(package, @"a\more.bin", more);
            package.Save();
            Assert.Equal(more, ReadFile(package, @"a\more.bin"));

            package = new STFSContentPackage(memory);
            Assert.Equal(more, ReadFile(package, @"a\more.bin"));
            Assert.Equal(large, ReadFile(package, "large.bin"));
        }

        [Fact]
        public void OverwritingWithLessDataShortensTheFile()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            WriteFile(package, "f.bin", Pattern(0x3000));

            using (STFSDirentStream stream = package.GetDirentStream("f.bin", true))
            {
                stream.SetLength(0x10);
                stream.Write(Pattern(0x10), 0, 0x10);
            }
            package.Save();

            package = new STFSContentPackage(path);
            Assert.Equal(Pattern(0x10), ReadFile(package, "f.bin"));
            Assert.Equal(2, package.MetaData.VolumeDescriptor.TotalBlockAllocated);
        }

        [Fact]
        public void RenameKeepsValidNamesOnly()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            package.CreateFile("old.txt");
            STFSDirectoryEntry dirent = package.GetDirent("old.txt");

            foreach (string name in new[] { "", new string('x', 41), @"a\b", "a:b" })
            {
                package.RenameDirent(dirent, name);
                Assert.Equal("old.txt", dirent.FileName);
            }
            Exception error = Assert.ThrowsAny<Exception>(() => dirent.FileName = new string('x', 41));
            Assert.Equal(X360Lib.Language.Language.GetString("RES_STRING_RENAME_FILENAME"), error.Message);
            Assert.False(string.IsNullOrEmpty(error.Message));

            package.RenameDirent(dirent, "new.txt");
            package.Save();

            package = new STFSContentPackage(path);
            Assert.False(package.FileExists("old.txt"));
            Assert.True(package.FileExists("new.txt"));
        }

        [Fact]
        public void DeleteFreesBlocksAndRemovesWhatIsBelow()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            WriteFile(package, "f.bin", Pattern(0x3000));
            WriteFile(package, @"d\e\g.bin", Pattern(0x10));
            package.Save();
            int allocated = package.MetaData.VolumeDescriptor.TotalBlockAllocated;

            package.Delete("f.bin");
            Assert.Equal(allocated - 3, package.MetaData.VolumeDescriptor.TotalBlockAllocated);
            package.Delete(package.GetDirent("d"));
            package.Save();

            package = new STFSContentPackage(path);
            Assert.DoesNotContain(package.DirectoryEntries, d => d.IsValidEntry);
        }

        [Fact]
        public void PathsOfAnEntry()
        {
            STFSContentPackage package = STFSContentPackage.Create(NewPath());
            package.CreateFile(@"a\b\c.txt");
            STFSDirectoryEntry dirent = package.GetDirent(@"a\b\c.txt");

            Assert.Equal(@"a\b\c.txt", package.GetDirentFullPath(dirent.Index));
            Assert.Equal(@"a\b\", package.GetDirentDirectoryPath(dirent.Index));
            Assert.Equal("", package.GetDirentDirectoryPath(package.GetDirent("a")));
        }

        [Fact]
        public void MetaDataAndTopHashPersist()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            WriteFile(package, "f.bin", Pattern(0x1000));
            package.MetaData.ContentType = ContentTypes.SavedGame;
            package.MetaData.TransferFlags = TransferFlags.DeviceTransfer;
            package.MetaData.LicenseDescriptors[1].LicenseId = -1;
            package.MetaData.LicenseDescriptors[1].LicenseBits = 0x1234;
            package.MetaData.LicenseDescriptors[1].LicenseFlags = 2;
            package.Save();

            byte[] file = File.ReadAllBytes(path);
            byte[] topTable = System.Security.Cryptography.SHA1.HashData(file.AsSpan(0xA000, 0x1000));
            Assert.Equal(topTable, package.MetaData.VolumeDescriptor.ParentHash);

            package = new STFSContentPackage(path);
            Assert.Equal(topTable, package.MetaData.VolumeDescriptor.ParentHash);
            Assert.Equal(ContentTypes.SavedGame, package.MetaData.ContentType);
            Assert.Equal(TransferFlags.DeviceTransfer, package.MetaData.TransferFlags);
            Assert.Equal(-1L, package.MetaData.LicenseDescriptors[1].LicenseId);
            Assert.Equal(0x1234, package.MetaData.LicenseDescriptors[1].LicenseBits);
            Assert.Equal(2, package.MetaData.LicenseDescriptors[1].LicenseFlags);
            Assert.Equal(0, package.MetaData.LicenseDescriptors[0].LicenseBits);
        }

        [Fact]
        public void ReadOnlyLayoutSavesAndReadsBack()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            package.MetaData.VolumeDescriptor.BlockSeperation = 1;
            package.Save();

            package = new STFSContentPackage(path);
            byte[] data = Pattern(180 * 0x1000);
            WriteFile(package, "f.bin", data);
            package.Save();

            package = new STFSContentPackage(path);
            Assert.Equal(1, package.MetaData.VolumeDescriptor.BlockSeperation & 1);
            Assert.Equal(data, ReadFile(package, "f.bin"));
        }

        [Fact]
        public void MoreThan64EntriesReopen()
        {
            string path = NewPath();
            STFSContentPackage package = STFSContentPackage.Create(path);
            for (int i = 0; i < 70; i++)
                package.CreateFile("file" + i);
            package.Save();

            package = new STFSContentPackage(path);
            Assert.Equal(70, package.GetDirentFiles("").Count);
        }

        #endregion
    }
}
