/*
 * Reads and edits an STFS content package: a big-endian file of 4 KB blocks whose allocation
 * chains and SHA-1 hashes sit in a tree of hash tables up to three levels deep, plus a flat list
 * of 64-byte directory entries stored in its own block chain. Opening reads the package type,
 * header and metadata, then sets up the block layout and resident hash tables, then loads the
 * directory entries. Callers use logical block numbers; GetDataBlock and GetHashTableBlock map
 * them to physical blocks that leave room for the interleaved tables, and GetBlockOffset turns
 * those into file offsets. Hash entry edits go through SetHashEntry, which rewrites each table
 * level up to the top and refreshes the volume's ParentHash. Directory edits are made in memory
 * and reach the file through WriteDirectoryEntries, called by Save, CreateDirectory and the delete
 * methods.
 */
#region Using

using System;
using System.Collections.Generic;

using X360Lib.IO;
using X360Lib.Globals;
using X360Lib.Security;

#endregion

namespace X360Lib.FileSystems.STFS
{
    public class STFSContentPackage
    {
        #region Variables

        /// <summary>
        /// Shared reader/writer for the package; Save closes it, and block reads and writes reopen
        /// it when needed.
        /// </summary>
        internal EndianIO io;
        internal PackageTypes packageType;

        internal STFSPackageHeader packageHeader;
        internal STFSMetaData metaData;

        internal List<STFSDirectoryEntry> directoryEntries;

        /// <summary>
        /// File offset of physical block 0, derived from the header size in InitializeHashTables.
        /// </summary>
        internal int baseAddress;
        /// <summary>
        /// Physical positions used by GetHashTableBlock: index 0 is the spacing of level-0 tables
        /// and the first level-1 table, index 1 the spacing of level-1 tables and the level-2
        /// table.
        /// </summary>
        internal int[] blockStep;
        /// <summary>
        /// 0 or 1; GetDataBlock and GetHashTableBlock shift table counts left by it, so each hash
        /// table takes 1 &lt;&lt; blockShift physical blocks in the layout.
        /// </summary>
        internal int blockShift;
        /// <summary>
        /// Highest table level in use (0 to 2); its table stays loaded while lower levels are paged
        /// in by EnsureHashTable.
        /// </summary>
        internal int topLevel;
        /// <summary>
        /// Physical block of the table currently loaded at each level, so EnsureHashTable can skip
        /// rereading it; -1 means nothing loaded yet.
        /// </summary>
        internal int[] currentTableBlocks;
        internal HashTable[] hashTables;
        /// <summary>
        /// SHA-1 of each level's table as last read or written; SetHashEntry copies it into the
        /// parent level's entry for that table.
        /// </summary>
        internal byte[][] tableHashes;
        /// <summary>
        /// Blocks one table covers at each level: 170 entries per table, so 170, 170 * 170 = 28900
        /// and 170^3 = 4913000. Table slots are found with blockNum % 170 or blockNum divided by
        /// these.
        /// </summary>
        internal readonly int[] blocksPerLevel = new int[] { 170, 28900, 4913000 };
        /// <summary>
        /// False when LoadPackage rejected the package type; the stream is then closed and nothing
        /// else is loaded.
        /// </summary>
        internal bool isValid;

        #endregion

        #region Properties

        public EndianIO IO { get { return io; } set { io = value; } }
        public PackageTypes PackageType { get { return packageType; } set { packageType = value; } }
        public STFSPackageHeader PackageHeader { get { return packageHeader; } set { packageHeader = value; } }
        public STFSMetaData MetaData { get { return metaData; } set { metaData = value; } }
        public List<STFSDirectoryEntry> DirectoryEntries { get { return directoryEntries; } set { directoryEntries = value; } }
        public bool IsValid { get { return isValid; } set { isValid = value; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Loads an STFS Content Package from a specified file
        /// </summary>
        /// <param name="FileName">Absolute Path</param>
        public STFSContentPackage(string FileName)
        {
            IO = new EndianIO(FileName, EndianStyle.BigEndian);
            IO.Open(System.IO.FileMode.Open);
            // Set before LoadPackage because LoadPackage clears it, and closes the stream, for an
            // unrecognised package type.
            IsValid = true;
            LoadPackage();
        }

        /// <summary>
        /// Loads an STFS Content Package from a specified streams
        /// </summary>
        /// <param name="Stream">Stream of STFS Package</param>
        public STFSContentPackage(System.IO.Stream Stream)
        {
            IO = new EndianIO(Stream, EndianStyle.BigEndian);
            IO.Open(System.IO.FileMode.Open);
            IsValid = true;
            LoadPackage();
        }

        /// <summary>
        /// Creates a new STFS Package
        /// </summary>
        /// <param name="FileName">Absolute Path</param>
        public static STFSContentPackage Create(string FileName)
        {
            EndianIO IO = new EndianIO(FileName, EndianStyle.BigEndian, System.IO.FileMode.Create);

            STFSPackageHeader PackageHeader = new STFSPackageHeader();
            PackageHeader.PackageType = PackageTypes.Console_Signed;
            STFSMetaData MetaData = new STFSMetaData();

            // Writes default metadata and a header marked Console_Signed into the new file before
            // the reopen below reads them back.
            MetaData.Save(IO);
            PackageHeader.Save(IO);

            IO.Writer.BaseStream.Position = 0xC000;
            IO.Writer.Write(0x1000);
            IO.Close();

            // Reopens through the file constructor, so the new file goes through the same type
            // check and table setup as any existing package.
            return new STFSContentPackage(FileName);
        }

        private void LoadPackage()
        {
            // The first big-endian int32 is the package type; only the three signed types are
            // accepted, and anything else closes the stream and leaves header, metadata, tables
            // and directory unset.
            PackageType = (PackageTypes)IO.Reader.ReadInt32();
            if (PackageType != PackageTypes.Console_Signed && PackageType != PackageTypes.LIVE_Signed && PackageType != PackageTypes.PIRS_Signed)
            {
                IO.Close();
                IsValid = false;
                return;
            }
            PackageHeader = new STFSPackageHeader(IO, PackageType);
            MetaData = new STFSMetaData(IO);
            // Order matters: table layout comes from the metadata's volume descriptor, and reading
            // directory entries follows block chains through the hash tables.
            InitializeHashTables();
            ReadDirectoryEntries();
        }

        #endregion

        #region Functions

        public void Save()
        {
            if (!IO.Opened)
                IO.Open();
            
            // Directory entries go first because writing them can allocate blocks and change the
            // volume descriptor's counters and directory block, which MetaData.Save then persists.
            WriteDirectoryEntries();

            MetaData.Save(IO);
            PackageHeader.Save(IO);

            // Closes the stream; later block reads and writes reopen it through their IO.Opened
            // checks.
            IO.Close();
        }
    

        #region Init

        private void InitializeHashTables()
        {
            // Rounds the header size up to a 4 KB boundary within 0xF000, e.g. HeaderSize 0x971A
            // gives (0x971A + 0xFFF) & 0xF000 = 0xA000.
            baseAddress = (MetaData.HeaderSize + 0xFFF) & 0xF000;
            // BlockSeperation bit 0 set selects shift 0 with the 0xAB/0x718F positions; clear
            // selects shift 1 with 0xAC/0x723A.
            blockShift = (MetaData.VolumeDescriptor.BlockSeperation & 1) == 1 ? 0 : 1;

            blockStep = (MetaData.VolumeDescriptor.BlockSeperation & 1) == 1 ? new int[] { 0xAB, 0x718F } : new int[] { 0xAC, 0x723A };

            // A base address of 0xB000 forces the shift-1 layout regardless of BlockSeperation.
            if (baseAddress == 0xB000)
            {
                blockShift = 1;
                blockStep = new int[] { 0xAC, 0x723A };
            }

            // Tree height follows the allocated block count: up to 170 needs only level 0, up to
            // 28900 needs level 1, more needs level 2; e.g. 500 allocated blocks give topLevel 1.
            if (MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1])
                topLevel = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1;
            else
                topLevel = 2;

            currentTableBlocks = new int[topLevel + 1];
            hashTables = new HashTable[topLevel + 1];
            tableHashes = new byte[topLevel + 1][];

            // Lower levels start at -1 so LoadHashTable does not take block 0 as already loaded
            // and skip it.
            for (int i = 0; i < topLevel; i++)
                currentTableBlocks[i] = -1;

            // The top table's block is its base position plus the volume's ParentHashTable offset.
            currentTableBlocks[topLevel] = GetHashTableBlock(0, topLevel);
            currentTableBlocks[topLevel] += MetaData.VolumeDescriptor.ParentHashTable;

            // The top table loads first because EnsureHashTable reads lower table positions from
            // its entries; the loop then loads each lower level at block 0's base position.
            LoadHashTable(currentTableBlocks[topLevel], topLevel);

            for (int i = 0; i < topLevel; i++)
                LoadHashTable(GetHashTableBlock(0, i), i);
        }
    
        /// <summary>
        /// Maps a logical data block to a physical one by adding the tables that come before it at
        /// each level. E.g. with blockShift 0, block 0 has (0 + 170) / 170 = 1 table before it,
        /// giving 1; block 200 has 370 / 170 = 2 level-0 tables plus (200 + 28900) / 28900 = 1
        /// level-1 table, giving 203. With blockShift 1 each table counts twice, so block 0 maps to
        /// 2.
        /// </summary>
        private int GetDataBlock(int blockNum)
        {
            int BlocksLevel1 = ((blockNum + blocksPerLevel[0]) / blocksPerLevel[0]) << blockShift;
            int SpaceLevel1 = BlocksLevel1 + blockNum;
            if (blockNum < blocksPerLevel[0])
                return SpaceLevel1;

            int BlocksLevel2 = ((blockNum + blocksPerLevel[1]) / blocksPerLevel[1]) << blockShift;
            SpaceLevel1 += BlocksLevel2;
            if (blockNum < blocksPerLevel[1])
                return SpaceLevel1;

            int BlocksLevel3 = ((blockNum + blocksPerLevel[2]) / blocksPerLevel[2]) << blockShift;
            SpaceLevel1 += BlocksLevel3;

            return SpaceLevel1;
        }

        /// <summary>
        /// Returns the physical base block of the table at this level covering blockNum; callers
        /// add any Level0Index or ParentHashTable offset. Level 0: (blockNum / 170) * blockStep[0],
        /// and past the first group also (blockNum / 28900 + 1) &lt;&lt; blockShift, plus one more
        /// 1 &lt;&lt; blockShift past the first 28900 blocks; e.g. shift 0, blockNum 170: 1 * 0xAB
        /// = 171, plus 1, gives 172. Level 1: blockStep[0] within the first 28900 blocks, else
        /// (blockNum / 28900) * blockStep[1] + (1 &lt;&lt; blockShift). Level 2: blockStep[1].
        /// Other levels give 0xFFFFFF.
        /// </summary>
        private int GetHashTableBlock(int blockNum, int level)
        {
            int SpaceLevel1 = blockStep[1];
            switch (level)
            {
                case 0:
                    int BlocksLevel1 = blockNum / blocksPerLevel[0];
                    int SpaceLevel2 = BlocksLevel1 * blockStep[0];

                    if (BlocksLevel1 == 0)
                        return SpaceLevel2;
                    
                    int BlocksLevel2 = blockNum / blocksPerLevel[1];
                    int BlocksLevel3 = BlocksLevel2 + 1;
                    SpaceLevel2 += BlocksLevel3 << blockShift;

                    if (BlocksLevel2 == 0)
                        return SpaceLevel2;

                    int SpaceLevel3 = 1;
                    SpaceLevel3 <<= blockShift;
                    SpaceLevel2 += SpaceLevel3;

                    return SpaceLevel2;

                case 1:
                    int BlocksLevel4 = blockNum / blocksPerLevel[1];
                    int SpaceLevel4 = BlocksLevel4 * SpaceLevel1;

                    if (BlocksLevel4 == 0)
                    {
                        SpaceLevel1 = SpaceLevel4 + blockStep[0];
                        return SpaceLevel1;
                    }

                    int SpaceLevel5 = 1;
                    SpaceLevel5 <<= blockShift;
                    SpaceLevel1 = SpaceLevel5 + SpaceLevel4;
                    
                    return SpaceLevel1;

                case 2:
                    return SpaceLevel1;

                default:
                    return 0xFFFFFF;
            }
        }
    
        /// <summary>
        /// Blocks above 0xFFFFFF give -1; otherwise 4 KB steps from baseAddress, e.g. block 3 with
        /// base 0xA000 gives 0xA000 + 0x3000 = 0xD000.
        /// </summary>
        private int GetBlockOffset(int block)
        {
            if (block > 0xFFFFFF)
                return -1;
            return baseAddress + (block << 0xC);
        }

        private HashEntry GetHashEntry(int blockNum)
        {
            return GetHashEntry(blockNum, 0);
        }

        /// <summary>
        /// Pages in the table at this level covering blockNum, then picks slot blockNum % 170;
        /// callers change the entry and pass it to SetHashEntry to write it back.
        /// </summary>
        private HashEntry GetHashEntry(int blockNum, int level)
        {
            EnsureHashTable(blockNum, level);
            return hashTables[level].HashEntries[blockNum % blocksPerLevel[0]];
        }

        #endregion

        #region Block Functions

        public int GetNextBlock(int blockNum)
        {
            // 0xFFFFFF marks the end of a chain and passes straight through, so walking past the
            // last block keeps returning it.
            if (blockNum == 0xFFFFFF)
                return 0xFFFFFF;

            HashEntry hash = GetHashEntry(blockNum);
            return hash.NextBlockNumber;
        }

        /// <summary>
        /// Links blockNum to nextBlock, setting the same Flags bytes AllocateBlock gives an in-use
        /// block and clearing LevelNCurrentInUse, then writes the entry through all table levels.
        /// </summary>
        public void SetNextBlock(int blockNum, int nextBlock)
        {
            HashEntry entry = GetHashEntry(blockNum);
            entry.Flags = new byte[] { 0x80, 0xFF, 0xFF, 0xFF };
            entry.NextBlockNumber = nextBlock;
            entry.LevelNCurrentInUse = 0;
            SetHashEntry(blockNum, entry);
        }

        #endregion

        #region Data Functions

        /// <summary>
        /// Takes a physical block number; returns null when its offset is out of range, otherwise
        /// the 0x1000 bytes there.
        /// </summary>
        private byte[] ReadRawBlock(int block)
        {
            if (!IO.Opened)
                IO.Open();

            int Pos = GetBlockOffset(block);
            if (Pos == -1)
                return null;

            IO.Stream.Position = Pos;
            return IO.Reader.ReadBytes(0x1000);
        }

        /// <summary>
        /// Logical block read: maps the number through GetDataBlock, then returns null or 4 KB as
        /// ReadRawBlock does.
        /// </summary>
        public byte[] ReadBlockData(int blockNum)
        {
            int Block = GetDataBlock(blockNum);
            byte[] data = ReadRawBlock(Block);
            return data;
        }

        /// <summary>
        /// Stores the SHA-1 of data in the block's hash entry first, which rewrites each table
        /// level and ParentHash, then writes the data at its physical position.
        /// </summary>
        public void WriteBlockData(int blockNum, byte[] data)
        {
            byte[] dataHash = Security.Security.SHA1(data);
            HashEntry entry = GetHashEntry(blockNum);
            entry.Hash = dataHash;
            SetHashEntry(blockNum, entry);
            int block = GetDataBlock(blockNum);
            WriteRawBlock(block, data);
        }

        /// <summary>
        /// Out-of-range blocks throw here, whereas ReadRawBlock returns null for them.
        /// </summary>
        private void WriteRawBlock(int block, byte[] data)
        {
            if (!IO.Opened)
                IO.Open();

            int Pos = GetBlockOffset(block);
            if (Pos == -1)
                throw new Exception(String.Format("Error getting block from {0}", block));

            IO.Writer.BaseStream.Position = Pos;
            IO.Writer.Write(data);
        }

        #endregion

        #region Dirent Functions

        /// <summary>
        /// Resolves the path to a parent index: the root ("" or "\") and paths that find no entry
        /// give -1, the root marker, while a path naming a file returns an empty list. Then
        /// collects each entry under that parent whose directory flag is set.
        /// </summary>
        public List<STFSDirectoryEntry> GetDirentDirectories(string FilePath)
        {
            List<STFSDirectoryEntry> list = new List<STFSDirectoryEntry>();
            STFSDirectoryEntry dirent = GetDirent(FilePath);
            int DirectoryIndex = -1;

            if (dirent != null)
                DirectoryIndex = dirent.Index;

            if (DirectoryIndex != -1 && !dirent.IsDirectory)
                return list;

            for (int i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].DirectoryIndex == DirectoryIndex && DirectoryEntries[i].IsDirectory)
                    list.Add(DirectoryEntries[i]);

            return list;
        }

        /// <summary>
        /// Same path resolution as GetDirentDirectories; files are also filtered by IsValidEntry,
        /// so blank slots left by deletion are excluded.
        /// </summary>
        public List<STFSDirectoryEntry> GetDirentFiles(string FilePath)
        {
            List<STFSDirectoryEntry> list = new List<STFSDirectoryEntry>();
            STFSDirectoryEntry dirent = GetDirent(FilePath);
            int DirectoryIndex = -1;

            if (dirent != null)
                DirectoryIndex = dirent.Index;

            if (DirectoryIndex != -1 && !dirent.IsDirectory)
                return list;

            for (int i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].DirectoryIndex == DirectoryIndex && !DirectoryEntries[i].IsDirectory && DirectoryEntries[i].IsValidEntry)
                    list.Add(DirectoryEntries[i]);

            return list;
        }

        public void CreateFile(string filePath)
        {
            // Adds the entry in memory only; it reaches the file on the next Save or directory
            // write.
            CreateDirent(filePath, false);
        }

        /// <summary>
        /// Expects a non-empty path and drops one leading backslash. An existing entry's index is
        /// returned unchanged; otherwise each missing folder on the way is created first, e.g.
        /// a\b\c.txt with only "a" at index 3 creates "b" under 3, then "c.txt" under "b".
        /// </summary>
        private short CreateDirent(string filePath, bool isDirectory)
        {
            if (filePath[0] == '\\')
                filePath = filePath.Substring(1, filePath.Length - 1);
            short ExistingIndex = GetDirentIndex(filePath);
            if (ExistingIndex != -1)
                return ExistingIndex;
            string[] Path = filePath.Split('\\');
            short DirectoryIndex = -1;
            for (int i = 0; i < Path.Length - 1; i++)
            {
                short Index = FindEntry(Path[i], DirectoryIndex);
                DirectoryIndex = Index == -1 ? CreateDirent(Path[i], true, DirectoryIndex) : Index;
            }
            return CreateDirent(Path[Path.Length - 1], isDirectory, DirectoryIndex);
        }

        /// <summary>
        /// Reuses the first slot whose name length is 0; when none is free, appends 64 blank
        /// entries, one directory block's worth, and takes the first of them, which is the old
        /// Count. The name is not checked here, though the FileName setter throws above 40
        /// characters. BlockNumber -1 means no data chain, which FreeBlocks treats as nothing to
        /// free.
        /// </summary>
        private short CreateDirent(string fileName, bool isDirectory, short DirectoryIndex)
        {
            int Index = 0;
            for (; Index < DirectoryEntries.Count; Index++)
                if (!DirectoryEntries[Index].IsValidEntry)
                    break;
            if (Index == DirectoryEntries.Count)
            {
                for (int i = 0; i < 64; i++)
                    DirectoryEntries.Add(new STFSDirectoryEntry());
            }
            DirectoryEntries[Index].FileName = fileName;
            DirectoryEntries[Index].CurrentBlocksAllocated = 0;
            DirectoryEntries[Index].TotalBlocksAllocated = 0;
            DirectoryEntries[Index].BlockNumber = -1;
            DirectoryEntries[Index].DirectoryIndex = DirectoryIndex;
            DirectoryEntries[Index].FileSize = 0;
            DirectoryEntries[Index].CreateTime = DateTime.Now;
            DirectoryEntries[Index].ModTime = DateTime.Now;
            DirectoryEntries[Index].IsDirectory = isDirectory;
            // Index has to equal the list position because DirectoryIndex links and the path
            // methods look entries up by position.
            DirectoryEntries[Index].Index = Index;
            return (short)Index;
        }

        public void CreateDirectory(string filePath)
        {
            // Unlike CreateFile, this saves straight away, which also closes the stream.
            CreateDirent(filePath, true);
            Save();
        }

        public bool FileExists(string filePath)
        {
            // Matches any entry at that path, directory or file.
            return GetDirentIndex(filePath) != -1;
        }

        public bool DirectoryExists(string filePath)
        {
            // Trailing backslashes are trimmed, so a\b\ finds a\b.
            STFSDirectoryEntry Dirent = GetDirent(filePath.TrimEnd('\\'));
            return Dirent != null && Dirent.IsDirectory;
        }

        public void RenameDirent(STFSDirectoryEntry Dirent, string FileName)
        {
            // Names failing IsValidFilename are ignored without error; an accepted name stays in
            // memory until the next save.
            if (!IsValidFilename(FileName))
                return;

            Dirent.FileName = FileName;
        }

        /// <summary>
        /// Accepts 1 to 40 characters, the size of the entry's name field, containing none of the
        /// listed characters.
        /// </summary>
        public static bool IsValidFilename(string fileName)
        {
            if (fileName.Length == 0 || fileName.Length > 40)
                return false;

            char[] InvalidFileChars = new char[] { '>', '<', '=', '?', ':', ';', '"', '*', '+', ',', '/', '\\', '|' };
            if (fileName.IndexOfAny(InvalidFileChars) != -1)
                return false;

            return true;
        }

        public void Delete(string FilePath)
        {
            STFSDirectoryEntry Dirent = GetDirent(FilePath);
            Delete(Dirent);
        }

        public void Delete(STFSDirectoryEntry dirent)
        {
            // Rebuilds the full path from the entry's index and dispatches on its directory flag.
            string FilePath = GetDirentFullPath(dirent.Index);
            if (dirent.IsDirectory)
                DeleteDirectory(FilePath);
            else
                DeleteFile(FilePath);
        }

        /// <summary>
        /// Deletes depth-first: files, then each subdirectory recursively, then the directory
        /// itself. Slots are replaced by blank entries rather than removed, so every other entry
        /// keeps its list position, which DirectoryIndex links depend on. Each deletion rewrites
        /// the directory blocks.
        /// </summary>
        private void DeleteDirectory(string FilePath)
        {
            // The added leading backslash is stripped again by GetDirentIndex.
            List<STFSDirectoryEntry> Files = GetDirentFiles(@"\" + FilePath);
            List<STFSDirectoryEntry> Directories = GetDirentDirectories(@"\" + FilePath);

            for (int i = 0; i < Files.Count; i++)
                DeleteFile(GetDirentFullPath(Files[i].Index));

            for (int i = 0; i < Directories.Count; i++)
                DeleteDirectory(GetDirentFullPath(Directories[i].Index));

            STFSDirectoryEntry Dirent = GetDirent(FilePath);
            DirectoryEntries[Dirent.Index] = new STFSDirectoryEntry();
            WriteDirectoryEntries();
        }

        private void DeleteFile(string FilePath)
        {
            STFSDirectoryEntry Dirent = GetDirent(FilePath);
            // Frees the file's block chain, updating the volume's block counters, before blanking
            // the slot.
            FreeBlocks(Dirent.BlockNumber);
            DirectoryEntries[GetDirent(FilePath).Index] = new STFSDirectoryEntry();
            WriteDirectoryEntries();
        }

        public STFSDirectoryEntry GetDirent(int Index)
        {
            return DirectoryEntries[Index];
        }

        public STFSDirectoryEntry GetDirent(string FilePath)
        {
            // The root has no entry of its own, so "" and "\" give null.
            if (FilePath == "" || FilePath == "\\")
                return null;

            short Index = GetDirentIndex(FilePath);
            if (Index == -1)
                return null;

            return DirectoryEntries[Index];
        }

        public STFSDirentStream GetDirentStream(string FilePath, bool Create)
        {
            short Index = GetDirentIndex(FilePath);
            // With Create set, a missing path is created as a file along with any missing folders;
            // without it a missing path gives null.
            if (Index == -1 && Create != false)
                Index = CreateDirent(FilePath, false);
            else if (Index == -1)
                return null;

            return new STFSDirentStream(this, Index);
        }

        public STFSDirentStream GetDirentStream(string FilePath)
        {
            return GetDirentStream(FilePath, false);
        }

        public string GetDirentFullPath(int dirent)
        {
            // -1, the root marker, gives an empty path.
            if (dirent == -1)
                return "";

            return GetFullDirentPath(DirectoryEntries[dirent]);
        }

        /// <summary>
        /// Walks parent links up to the root, joining names with backslashes and no leading one:
        /// "c.txt" under 5 ("b"), under 3 ("a"), under -1 gives a\b\c.txt. A parent index out of
        /// range, or a walk longer than the entry count (a loop), throws.
        /// </summary>
        public string GetFullDirentPath(STFSDirectoryEntry dirent)
        {
            string path = dirent.FileName;
            int depth = 0;

            while (dirent.DirectoryIndex != -1)
            {
                if (dirent.DirectoryIndex < 0 || dirent.DirectoryIndex >= DirectoryEntries.Count || ++depth > DirectoryEntries.Count)
                    throw new Exception(String.Format("Invalid directory index {0}", dirent.DirectoryIndex));

                dirent = DirectoryEntries[dirent.DirectoryIndex];
                path = dirent.FileName + @"\" + path;
            }

            return path;
        }

        public string GetDirentDirectoryPath(int dirent)
        {
            if (dirent == -1)
                return string.Empty;

            return GetDirentDirectoryPath(DirectoryEntries[dirent]);
        }

        /// <summary>
        /// Returns the parent's full path with a trailing backslash, or an empty string for entries
        /// directly under the root.
        /// </summary>
        public string GetDirentDirectoryPath(STFSDirectoryEntry dirent)
        {
            if (dirent.DirectoryIndex == -1)
                return string.Empty;

            return GetFullDirentPath(DirectoryEntries[dirent.DirectoryIndex]) + @"\";
        }

        #endregion

        #region Directory Functions

        /// <summary>
        /// First entry with exactly this name, compared case-sensitively, under the given parent;
        /// -1 if none.
        /// </summary>
        private short FindEntry(string fileName, int directoryIndex)
        {
            for (short i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].FileName == fileName && DirectoryEntries[i].DirectoryIndex == directoryIndex)
                    return i;
            return -1;
        }

        /// <summary>
        /// Matches the last path component under the parent found by GetParentDirectoryIndex. That
        /// method gives -2 when a folder on the way is missing, a value CreateDirent never assigns,
        /// so the lookup then ends with -1.
        /// </summary>
        private short GetDirentIndex(string filePath)
        {
            if (filePath[0] == '\\')
                filePath = filePath.Substring(1, filePath.Length - 1);
            int DirectoryIndex = GetParentDirectoryIndex(filePath);
            string[] Path = filePath.Split('\\');
            for (short i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].FileName == Path[Path.Length - 1] && DirectoryEntries[i].DirectoryIndex == DirectoryIndex)
                    return i;
            return -1;
        }

        /// <summary>
        /// Resolves every component but the last, starting from the root marker -1; a one-component
        /// path therefore gives -1.
        /// </summary>
        private short GetParentDirectoryIndex(string filePath)
        {
            if (filePath[0] == '\\')
                filePath = filePath.Substring(1, filePath.Length - 1);
            string[] Path = filePath.Split('\\');
            short DirectoryIndex = -1;
            for (int i = 0; i < Path.Length; i++)
                if (Path.Length - 1 != i)
                {
                    DirectoryIndex = FindEntry(Path[i], DirectoryIndex);
                    if (DirectoryIndex == -1)
                        return -2;
                }
            return DirectoryIndex;
        }

        #endregion

        #region Block Functions

        /// <summary>
        /// Walks the chain after startBlock, marking each block Unallocated with cleared Flags,
        /// then clears the start block's Flags and moves the count from allocated to unused in the
        /// volume descriptor. E.g. chain 5 → 9 → 0xFFFFFF frees 9 in the loop (1), then 5 (2), and
        /// returns 2. 0xFFFFFF or -1 means no chain and gives 0.
        /// </summary>
        public int FreeBlocks(int startBlock)
        {
            if (startBlock == 0xFFFFFF || startBlock == -1)
                return 0;

            int UsedBlocks = 0;
            int CurrentBlockNumber = 0xFFFFFF;
            int NextBlock = 0xFFFFFF;

            CurrentBlockNumber = GetNextBlock(startBlock);
            NextBlock = GetNextBlock(CurrentBlockNumber);

            while (CurrentBlockNumber != 0xFFFFFF)
            {
                HashEntry entry = GetHashEntry(CurrentBlockNumber);
                entry.Flags = new byte[0x04];
                entry.HashFlags = HashFlags.Unallocated;
                SetHashEntry(CurrentBlockNumber, entry);

                CurrentBlockNumber = NextBlock;
                NextBlock = GetNextBlock(CurrentBlockNumber);
                UsedBlocks++;

                // A chain longer than the largest addressable block count must loop, so the walk
                // stops with an exception.
                if (UsedBlocks > blocksPerLevel[2])
                    throw new Exception(String.Format("Block chain starting at {0} does not terminate", startBlock));
            }

            HashEntry e = GetHashEntry(startBlock);
            e.Flags = new byte[0x04];
            SetHashEntry(startBlock, e);

            UsedBlocks++;
            MetaData.VolumeDescriptor.TotalBlockAllocated -= UsedBlocks;
            MetaData.VolumeDescriptor.TotalUnusedBlocks += UsedBlocks;
            return UsedBlocks;
        }

        /// <summary>
        /// First tries reuse: scans block numbers below TotalUnusedBlocks for an AllocatedFree or
        /// Unallocated entry and marks it in use. Otherwise it counts one more allocated block,
        /// grows the table tree if that count needs a higher level, then takes the first Empty
        /// entry from FindFreeBlock, zero-fills that block and writes an in-use entry ending the
        /// chain.
        /// </summary>
        public int AllocateBlock()
        {
            int First = 0;

            if (MetaData.VolumeDescriptor.TotalUnusedBlocks > 0)
            {
                for (; First < MetaData.VolumeDescriptor.TotalUnusedBlocks; First++)
                {
                    HashEntry entry = GetHashEntry(First, 0);
                    if (entry.HashFlags == HashFlags.AllocatedFree || entry.HashFlags == HashFlags.Unallocated)
                    {
                        MetaData.VolumeDescriptor.TotalUnusedBlocks -= 1;
                        MetaData.VolumeDescriptor.TotalBlockAllocated += 1;

                        entry.Flags = new byte[] { 0x80, 0xFF, 0xFF, 0xFF };
                        entry.HashFlags = HashFlags.AllocatedInUseCurrent;

                        SetHashEntry(First, entry);
                        return First;
                    }
                }
            }

            MetaData.VolumeDescriptor.TotalBlockAllocated += 1;

            // Same thresholds as InitializeHashTables, e.g. going from 170 to 171 allocated blocks
            // needs level 1.
            int BlockType = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1] ? MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1 : 2;

            // Growing the tree: zeroes two blocks at the new top level's base and two per lower
            // level, counts them as allocated, resets ParentHashTable to 0 and reloads the tables
            // with the new height.
            if (topLevel != BlockType)
            {
                int OldLevel0Block = GetHashTableBlock(0, topLevel);
                int OldChild0 = MetaData.VolumeDescriptor.ParentHashTable;
                int NewLevel0Block = GetHashTableBlock(0, BlockType);
                MetaData.VolumeDescriptor.ParentHashTable = 0;
                byte[] BlockZero = new byte[0x1000];
                WriteRawBlock(NewLevel0Block++, BlockZero);
                WriteRawBlock(NewLevel0Block++, BlockZero);
                MetaData.VolumeDescriptor.TotalBlockAllocated += 2;

                for (int i = 0; i < BlockType; i++)
                {
                    WriteRawBlock(NewLevel0Block++, BlockZero);
                    WriteRawBlock(NewLevel0Block++, BlockZero);
                    MetaData.VolumeDescriptor.TotalBlockAllocated += 2;
                }

                MetaData.VolumeDescriptor.ParentHash = Security.Security.SHA1(BlockZero);

                InitializeHashTables();

                // Entry 0 of the new top table takes the old top table's hash and its
                // ParentHashTable offset as Level0Index; entry 1 takes the hash of a zeroed block.
                byte[] OldBlockData = ReadRawBlock(OldLevel0Block + OldChild0);

                hashTables[BlockType].HashEntries[0].Hash = Security.Security.SHA1(OldBlockData);
                hashTables[BlockType].HashEntries[0].Level0Index = OldChild0;
                hashTables[BlockType].HashEntries[1].Hash = Security.Security.SHA1(BlockZero);
                hashTables[BlockType].HashEntries[1].Level0Index = 0;
            }

            // FindFreeBlock already writes an in-use entry; WriteBlockData and the SetHashEntry
            // below then record the zero block's hash and the 0xFFFFFF next link.
            First = FindFreeBlock();
            byte[] BlockData = new byte[0x1000];

            WriteBlockData(First, BlockData);

            HashEntry entry1 = new HashEntry(true)
            {
                HashFlags = HashFlags.AllocatedInUseCurrent,
                NextBlockNumber = 0xFFFFFF,
                Hash = Security.Security.SHA1(BlockData),
                Flags = new byte[] { 0x80, 0xFF, 0xFF, 0xFF }
            };


            SetHashEntry(First, entry1);

            return First;
        }

        private void SetHashEntry(int blockNum, HashEntry entry)
        {
            SetHashEntry(blockNum, 0, entry);
        }

        /// <summary>
        /// Replaces the entry at Level, then walks up: each WriteHashTable refreshes that level's
        /// tableHashes, and the next level stores that hash in the slot for the child table, so
        /// levels must go bottom-up. E.g. blockNum 200 at level 0 with topLevel 1 sets level-0 slot
        /// 200 % 170 = 30, then level-1 slot 200 / 170 = 1. Ends by copying the top table's hash
        /// into ParentHash.
        /// </summary>
        private void SetHashEntry(int blockNum, int Level, HashEntry UpdateValue)
        {
            for (int CurrentLevel = Level; CurrentLevel <= topLevel; CurrentLevel++)
            {
                if (CurrentLevel == Level)
                {
                    hashTables[CurrentLevel].HashEntries[blockNum % blocksPerLevel[0]] = UpdateValue;
                }
                else
                {
                    int nextLevel = Level;
                    if (blockNum >= blocksPerLevel[Level + 1])
                        nextLevel = Level + 1;

                    hashTables[CurrentLevel].HashEntries[blockNum / blocksPerLevel[nextLevel]].Hash = tableHashes[CurrentLevel - 1];
                }

                WriteHashTable(CurrentLevel);
            }

            MetaData.VolumeDescriptor.ParentHash = tableHashes[topLevel];
        }

        /// <summary>
        /// Scans logical block numbers for the first Empty hash entry, marks it in use and writes
        /// it back; -1 if none is found below 4913000.
        /// </summary>
        private int FindFreeBlock()
        {
            int i = 0;
            if ((i - 16) > MetaData.VolumeDescriptor.TotalBlockAllocated)
                i = MetaData.VolumeDescriptor.TotalBlockAllocated - 16;

            while (i < blocksPerLevel[2])
            {
                HashEntry entry = GetHashEntry(i);

                if (entry.Empty)
                {
                    entry.Flags = new byte[] { 0x80, 0xFF, 0xFF, 0xFF };
                    entry.HashFlags = HashFlags.AllocatedInUseCurrent;
                    SetHashEntry(i, 0, entry);
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// A lower level already holding this block is kept, while the top level always rereads. A
        /// null or empty read becomes a zeroed 4 KB table, and the SHA-1 of the raw bytes is kept
        /// for updating the parent entry later.
        /// </summary>
        private void LoadHashTable(int block, int level)
        {
            if (block == currentTableBlocks[level] & topLevel != level)
                return;

            byte[] data = ReadRawBlock(block);

            if (data == null)
                data = new byte[0x1000];

            if (data.Length == 0)
                data = new byte[0x1000];

            tableHashes[level] = Security.Security.SHA1(data);
            currentTableBlocks[level] = block;
            hashTables[level] = new HashTable(new EndianReader(new System.IO.MemoryStream(data), EndianStyle.BigEndian));
        }

        /// <summary>
        /// The top table is always loaded and 0xFFFFFF has no table, so both return early.
        /// Otherwise the base block is offset by the Level0Index in the parent entry covering
        /// blockNum, and the table is read only if a different one is loaded; e.g. blockNum 200 at
        /// level 0 uses parent slot 200 / 170 = 1.
        /// </summary>
        private void EnsureHashTable(int blockNum, int level)
        {
            if (level == topLevel)
                return;

            if (blockNum == 0xFFFFFF)
                return;

            int TableBlock = GetHashTableBlock(blockNum, level);

            int sourceLevelOffset = level;
            if (blockNum >= blocksPerLevel[level + 1])
                sourceLevelOffset = level + 1;

            HashEntry entry = hashTables[level + 1].HashEntries[blockNum / blocksPerLevel[sourceLevelOffset]];
            TableBlock += entry.Level0Index;

            if (currentTableBlocks[level] == TableBlock)
                return;

            LoadHashTable(TableBlock, level);
        }

        /// <summary>
        /// Writes the level's in-memory table back to the block it came from, adding
        /// ParentHashTable when that is the top level's base block; the new SHA-1 is what
        /// SetHashEntry stores in the parent.
        /// </summary>
        private void WriteHashTable(int level)
        {
            byte[] data = hashTables[level].ToArray();
            int block = currentTableBlocks[level];

            int MaxLevel = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1] ? MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1 : 2;

            if (level == MaxLevel && block == GetHashTableBlock(0, level))
                block += MetaData.VolumeDescriptor.ParentHashTable;

            WriteRawBlock(block, data);
            tableHashes[level] = Security.Security.SHA1(data);
        }

        #endregion

        #region DirEnt Load\Save

        /// <summary>
        /// Reads DirectoryBlockCount blocks along the chain from DirectoryBlock; each 4 KB block
        /// holds 64 entries of 64 bytes. Index is the overall position, e.g. entry 3 of the second
        /// block gets 64 + 3 = 67, matching its list position.
        /// </summary>
        private void ReadDirectoryEntries()
        {
            DirectoryEntries = new List<STFSDirectoryEntry>();
            STFSDirectoryEntry[] Entries = new STFSDirectoryEntry[64 * MetaData.VolumeDescriptor.DirectoryBlockCount];
            int curBlock = MetaData.VolumeDescriptor.DirectoryBlock;

            for (int x = 0; x < MetaData.VolumeDescriptor.DirectoryBlockCount; x++)
            {
                byte[] entryData = ReadBlockData(curBlock);
                System.IO.MemoryStream Stream = new System.IO.MemoryStream(entryData);
                EndianReader reader = new EndianReader(Stream, EndianStyle.BigEndian);

                for (int y = 0; y < 64; y++)
                {
                    STFSDirectoryEntry entry = new STFSDirectoryEntry(reader);
                    entry.Index = (x * 64) + y;
                    Entries[(x * 64) + y] = entry;
                }

                curBlock = GetNextBlock(curBlock);
            }
            DirectoryEntries.AddRange(Entries);
        }

        private void WriteDirectoryEntries()
        {
            // Entries are loaded and added in groups of 64, so Count / 64 is the block count, e.g.
            // 128 entries give 2 blocks.
            MetaData.VolumeDescriptor.DirectoryBlockCount = (short)(DirectoryEntries.Count / 64);

            // A package with no directory chain gets its first block allocated here.
            if (MetaData.VolumeDescriptor.DirectoryBlock == 0xFFFFFF)
                MetaData.VolumeDescriptor.DirectoryBlock = AllocateBlock();

            int CurrentBlock = MetaData.VolumeDescriptor.DirectoryBlock;

            for (int i = 0; i < MetaData.VolumeDescriptor.DirectoryBlockCount; i++)
            {
                byte[] b = new byte[0x1000];
                EndianIO io = new EndianIO(b, EndianStyle.BigEndian);
                io.Open(System.IO.FileMode.Open);

                for (int x = 0; x < 64; x++)
                    io.Writer.Write(DirectoryEntries[x + (i * 64)].ToArray());

                WriteBlockData(CurrentBlock, io.ToArray());

                // Follows the existing chain and extends it with a new block when it ends before
                // the last directory block.
                if (i < MetaData.VolumeDescriptor.DirectoryBlockCount - 1)
                {
                    if (GetNextBlock(CurrentBlock) == 0xFFFFFF)
                        SetNextBlock(CurrentBlock, AllocateBlock());
                    CurrentBlock = GetNextBlock(CurrentBlock);
                }
            }
        }

        #endregion

        #endregion
    }
}
