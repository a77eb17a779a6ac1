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

        internal EndianIO io;
        internal PackageTypes packageType;

        internal STFSPackageHeader packageHeader;
        internal STFSMetaData metaData;

        internal List<STFSDirectoryEntry> directoryEntries;

        internal int baseAddress;
        internal int[] blockStep;
        internal int blockShift;
        internal int topLevel;
        internal int[] currentTableBlocks;
        internal HashTable[] hashTables;
        internal byte[][] tableHashes;
        internal readonly int[] blocksPerLevel = new int[] { 170, 28900, 4913000 };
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

            MetaData.Save(IO);
            PackageHeader.Save(IO);

            IO.Writer.BaseStream.Position = 0xC000;
            IO.Writer.Write((int)0x1000);
            IO.Close();

            return new STFSContentPackage(FileName);
        }

        private void LoadPackage()
        {
            PackageType = (PackageTypes)IO.Reader.ReadInt32();
            if (PackageType != PackageTypes.Console_Signed && PackageType != PackageTypes.LIVE_Signed && PackageType != PackageTypes.PIRS_Signed)
            {
                IO.Close();
                IsValid = false;
                return;
            }
            PackageHeader = new STFSPackageHeader(IO, PackageType);
            MetaData = new STFSMetaData(IO);
            InitializeHashTables();
            ReadDirectoryEntries();
        }

        #endregion

        #region Functions

        public void Save()
        {
            if (!IO.Opened)
                IO.Open();
            
            WriteDirectoryEntries();

            MetaData.Save(IO);
            PackageHeader.Save(IO);

            IO.Close();
        }
    

        #region Init

        private void InitializeHashTables()
        {
            baseAddress = (MetaData.HeaderSize + 0xFFF) & 0xF000;
            blockShift = (MetaData.VolumeDescriptor.BlockSeperation & 1) == 1 ? 0 : 1;

            blockStep = (MetaData.VolumeDescriptor.BlockSeperation & 1) == 1 ? new int[] { 0xAB, 0x718F } : new int[] { 0xAC, 0x723A };

            if (baseAddress == 0xB000)
            {
                blockShift = 1;
                blockStep = new int[] { 0xAC, 0x723A };
            }

            if (MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1])
                topLevel = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1;
            else
                topLevel = 2;

            currentTableBlocks = new int[topLevel + 1];
            hashTables = new HashTable[topLevel + 1];
            tableHashes = new byte[topLevel + 1][];

            for (int i = 0; i < topLevel; i++)
                currentTableBlocks[i] = -1;

            currentTableBlocks[topLevel] = GetHashTableBlock(0, topLevel);
            currentTableBlocks[topLevel] += MetaData.VolumeDescriptor.ParentHashTable;

            LoadHashTable(currentTableBlocks[topLevel], topLevel);

            for (int i = 0; i < topLevel; i++)
                LoadHashTable(GetHashTableBlock(0, i), i);
        }
    
        private int GetDataBlock(int x)
        {
            int BlocksLevel1 = ((x + blocksPerLevel[0]) / blocksPerLevel[0]) << blockShift;
            int SpaceLevel1 = BlocksLevel1 + x;
            if (x < blocksPerLevel[0])
                return SpaceLevel1;

            int BlocksLevel2 = ((x + blocksPerLevel[1]) / blocksPerLevel[1]) << blockShift;
            SpaceLevel1 += BlocksLevel2;
            if (x < blocksPerLevel[1])
                return SpaceLevel1;

            int BlocksLevel3 = ((x + blocksPerLevel[2]) / blocksPerLevel[2]) << blockShift;
            SpaceLevel1 += BlocksLevel3;

            return SpaceLevel1;
        }

        private int GetHashTableBlock(int x, int y)
        {
            int SpaceLevel1 = blockStep[1];
            switch (y)
            {
                case 0:
                    int BlocksLevel1 = x / blocksPerLevel[0];
                    int SpaceLevel2 = BlocksLevel1 * blockStep[0];

                    if (BlocksLevel1 == 0)
                        return SpaceLevel2;
                    
                    int BlocksLevel2 = x / blocksPerLevel[1];
                    int BlocksLevel3 = BlocksLevel2 + 1;
                    SpaceLevel2 += BlocksLevel3 << blockShift;

                    if (BlocksLevel2 == 0)
                        return SpaceLevel2;

                    int SpaceLevel3 = 1;
                    SpaceLevel3 <<= blockShift;
                    SpaceLevel2 += SpaceLevel3;

                    return SpaceLevel2;

                case 1:
                    int BlocksLevel4 = x / blocksPerLevel[1];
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
    
        private int GetBlockOffset(int x)
        {
            if (x > 0xFFFFFF)
                return -1;
            return baseAddress + (x << 0xC);
        }

        private HashEntry GetHashEntry(int x)
        {
            return GetHashEntry(x, 0);
        }

        private HashEntry GetHashEntry(int x, int y)
        {
            EnsureHashTable(x, y);
            return hashTables[y].HashEntries[x % 0xAA];
        }

        #endregion

        #region Block Functions

        public int GetNextBlock(int blockNum)
        {
            if (blockNum == 0xFFFFFF)
                return 0xFFFFFF;

            HashEntry hash = GetHashEntry(blockNum);
            return hash.NextBlockNumber;
        }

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

        private byte[] ReadRawBlock(int x)
        {
            if (!IO.Opened)
                IO.Open();

            int Pos = GetBlockOffset(x);
            if (Pos == -1)
                return null;

            IO.Stream.Position = Pos;
            return IO.Reader.ReadBytes(0x1000);
        }

        public byte[] ReadBlockData(int blockNum)
        {
            int Block = GetDataBlock(blockNum);
            byte[] data = ReadRawBlock(Block);
            return data;
        }

        public void WriteBlockData(int blockNum, byte[] data)
        {
            byte[] dataHash = Security.Security.SHA1(data);
            HashEntry entry = GetHashEntry(blockNum);
            entry.Hash = dataHash;
            SetHashEntry(blockNum, entry);
            int block = GetDataBlock(blockNum);
            WriteRawBlock(block, data);
        }

        private void WriteRawBlock(int x, byte[] y)
        {
            if (!IO.Opened)
                IO.Open();

            int Pos = GetBlockOffset(x);
            if (Pos == -1)
                throw new Exception(String.Format("Error getting block from {0}", x));

            IO.Writer.BaseStream.Position = Pos;
            IO.Writer.Write(y);
        }

        #endregion

        #region Dirent Functions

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
            CreateDirent(filePath, false);
        }

        private short CreateDirent(string x, bool y)
        {
            if (x[0] == '\\')
                x = x.Substring(1, x.Length - 1);
            short Short = GetDirentIndex(x);
            if (Short != -1)
                return Short;
            string[] Path = x.Split('\\');
            short DirectoryIndex = -1;
            for (int i = 0; i < Path.Length - 1; i++)
            {
                short Index = FindEntry(Path[i], DirectoryIndex);
                DirectoryIndex = Index == -1 ? CreateDirent(Path[i], true, DirectoryIndex) : Index;
            }
            return CreateDirent(Path[Path.Length - 1], y, DirectoryIndex);
        }

        private short CreateDirent(string x, bool y, short DirectoryIndex)
        {
            int Index = 0;
            for (; Index < DirectoryEntries.Count; Index++)
                if (!DirectoryEntries[Index].IsValidEntry)
                    break;
            if (Index == DirectoryEntries.Count)
            {
                Index = DirectoryEntries.Count;
                for (int i = 0; i < 64; i++)
                    DirectoryEntries.Add(new STFSDirectoryEntry());
            }
            DirectoryEntries[Index].FileName = x;
            DirectoryEntries[Index].CurrentBlocksAllocated = 0;
            DirectoryEntries[Index].TotalBlocksAllocated = 0;
            DirectoryEntries[Index].BlockNumber = -1;
            DirectoryEntries[Index].DirectoryIndex = DirectoryIndex;
            DirectoryEntries[Index].FileSize = 0;
            DirectoryEntries[Index].CreateTime = DateTime.Now;
            DirectoryEntries[Index].ModTime = DateTime.Now;
            DirectoryEntries[Index].IsDirectory = y;
            DirectoryEntries[Index].Index = Index;
            return (short)Index;
        }

        public void CreateDirectory(string filePath)
        {
            CreateDirent(filePath, true);
            Save();
        }

        public bool FileExists(string filePath)
        {
            return GetDirentIndex(filePath) != -1;
        }

        public bool DirectoryExists(string filePath)
        {
            STFSDirectoryEntry Dirent = GetDirent(filePath.TrimEnd('\\'));
            return Dirent != null && Dirent.IsDirectory;
        }

        public void RenameDirent(STFSDirectoryEntry Dirent, string FileName)
        {
            if (!IsValidFilename(FileName))
                return;

            Dirent.FileName = FileName;
        }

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
            string FilePath = GetDirentFullPath(dirent.Index);
            if (dirent.IsDirectory)
                DeleteDirectory(FilePath);
            else
                DeleteFile(FilePath);
        }

        private void DeleteDirectory(string FilePath)
        {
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
            if (dirent == -1)
                return "";

            return GetFullDirentPath(DirectoryEntries[dirent]);
        }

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

        public string GetDirentDirectoryPath(STFSDirectoryEntry dirent)
        {
            if (dirent.DirectoryIndex == -1)
                return string.Empty;

            return GetFullDirentPath(DirectoryEntries[dirent.DirectoryIndex]) + @"\";
        }

        #endregion

        #region Directory Functions

        private short FindEntry(string x, int y)
        {
            for (short i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].FileName == x && DirectoryEntries[i].DirectoryIndex == y)
                    return i;
            return -1;
        }

        private short GetDirentIndex(string x)
        {
            if (x[0] == '\\')
                x = x.Substring(1, x.Length - 1);
            int DirectoryIndex = GetParentDirectoryIndex(x);
            string[] Path = x.Split('\\');
            for (short i = 0; i < DirectoryEntries.Count; i++)
                if (DirectoryEntries[i].FileName == Path[Path.Length - 1] && DirectoryEntries[i].DirectoryIndex == DirectoryIndex)
                    return i;
            return -1;
        }

        private short GetParentDirectoryIndex(string x)
        {
            if (x[0] == '\\')
                x = x.Substring(1, x.Length - 1);
            string[] Path = x.Split('\\');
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

        public int AllocateBlock()
        {
            int First = 0;

            if (MetaData.VolumeDescriptor.TotalUnusedBlocks > 0)
            {
                for (; First < MetaData.VolumeDescriptor.TotalUnusedBlocks; First++)
                {
                    HashEntry entry = GetHashEntry(First, 0);
                    if (entry.HashFlags == HashFlags.AllocatedFree || (byte)entry.HashFlags == 0)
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

            int BlockType = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1] ? MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1 : 2;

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

                byte[] OldBlockData = ReadRawBlock(OldLevel0Block + OldChild0);

                hashTables[BlockType].HashEntries[0].Hash = Security.Security.SHA1(OldBlockData);
                hashTables[BlockType].HashEntries[0].Level0Index = OldChild0;
                hashTables[BlockType].HashEntries[1].Hash = Security.Security.SHA1(BlockZero);
                hashTables[BlockType].HashEntries[1].Level0Index = 0;
            }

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

        private void SetHashEntry(int x, HashEntry y)
        {
            SetHashEntry(x, 0, y);
        }

        private void SetHashEntry(int x, int Level, HashEntry UpdateValue)
        {
            for (int CurrentLevel = Level; CurrentLevel <= topLevel; CurrentLevel++)
            {
                if (CurrentLevel == Level)
                {
                    int targetBlock = x;
                    hashTables[CurrentLevel].HashEntries[targetBlock % blocksPerLevel[0]] = UpdateValue;
                }
                else
                {
                    int nextLevel = Level;
                    if (x >= blocksPerLevel[Level + 1])
                        nextLevel = Level + 1;

                    hashTables[CurrentLevel].HashEntries[x / blocksPerLevel[nextLevel]].Hash = tableHashes[CurrentLevel - 1];
                }

                WriteHashTable(CurrentLevel);
            }

            MetaData.VolumeDescriptor.ParentHash = tableHashes[topLevel];
        }

        private int FindFreeBlock()
        {
            int i = 0;
            if ((i - 16) > MetaData.VolumeDescriptor.TotalBlockAllocated)
                i = MetaData.VolumeDescriptor.TotalBlockAllocated - 16;

            while (i < blocksPerLevel[2])
            {
                GetDataBlock(i);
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

        private void LoadHashTable(int x, int y)
        {
            if (x == currentTableBlocks[y] & topLevel != y)
                return;

            byte[] data = ReadRawBlock(x);

            if (data == null)
                data = new byte[0x1000];

            if (data.Length == 0)
                data = new byte[0x1000];

            tableHashes[y] = Security.Security.SHA1(data);
            currentTableBlocks[y] = x;
            hashTables[y] = new HashTable(new EndianReader(new System.IO.MemoryStream(data), EndianStyle.BigEndian));
        }

        private void EnsureHashTable(int x, int y)
        {
            if (y == topLevel)
                return;

            if (x == 0xFFFFFF)
                return;

            int Level0Block = GetHashTableBlock(x, y);

            int sourceLevelOffset = y;
            if (x >= blocksPerLevel[y + 1])
                sourceLevelOffset = y + 1;

            HashEntry entry = hashTables[y + 1].HashEntries[x / blocksPerLevel[sourceLevelOffset]];
            Level0Block += entry.Level0Index;

            if (currentTableBlocks[y] == Level0Block)
                return;

            LoadHashTable(Level0Block, y);
        }

        private void WriteHashTable(int x)
        {
            byte[] data = hashTables[x].ToArray();
            int level = currentTableBlocks[x];

            int MaxLevel = MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[1] ? MetaData.VolumeDescriptor.TotalBlockAllocated <= blocksPerLevel[0] ? 0 : 1 : 2;

            if (x == MaxLevel && level == GetHashTableBlock(0, x))
                level += MetaData.VolumeDescriptor.ParentHashTable;

            WriteRawBlock(level, data);
            tableHashes[x] = Security.Security.SHA1(data);
        }

        #endregion

        #region DirEnt Load\Save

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
            int DirectoryBlockCount = (short)(DirectoryEntries.Count / 64);
            MetaData.VolumeDescriptor.DirectoryBlockCount = (short)DirectoryBlockCount;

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
