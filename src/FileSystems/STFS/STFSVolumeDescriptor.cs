#region Using

using X360Lib.IO;

#endregion

namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Describes where a STFS container keeps its directory and top hash table, and how many blocks it uses.
    /// </summary>
    public class STFSVolumeDescriptor
    {
        #region Variables

        internal byte blockSeperation;
        internal short directoryBlockCount;
        internal int directoryBlock = 0xFFFFFF;
        internal byte[] parentHash = new byte[0x14];
        internal int totalBlockAllocated;
        internal int totalUnusedBlocks;

        #endregion

        #region Properties

        public byte BlockSeperation { get { return blockSeperation; } set { blockSeperation = value; } }
        public short DirectoryBlockCount { get { return directoryBlockCount; } set { directoryBlockCount = value; } }
        public int DirectoryBlock { get { return directoryBlock; } set { directoryBlock = value; } }
        public byte[] ParentHash { get { return parentHash; } set { parentHash = value; } }
        public int TotalBlockAllocated { get { return totalBlockAllocated; } set { totalBlockAllocated = value; } }
        public int TotalUnusedBlocks { get { return totalUnusedBlocks; } set { totalUnusedBlocks = value; } }

        /// <summary>
        /// Which of the two copies of the top hash table is current, kept in bit 1 of BlockSeperation.
        /// </summary>
        public int ParentHashTable
        {
            get
            {
                return (BlockSeperation >> 1) & 1;
            }
            set
            {
                BlockSeperation = (byte)((BlockSeperation & ~0x02) | ((value & 1) << 1));
            }
        }

        #endregion

        #region Constructor

        public STFSVolumeDescriptor()
        {
        }

        public STFSVolumeDescriptor(EndianReader reader)
        {
            reader.ReadBytes(2);
            BlockSeperation = reader.ReadByte();
            DirectoryBlockCount = (short)(reader.ReadByte() | (reader.ReadByte() << 8));
            DirectoryBlock = reader.ReadInt24(EndianStyle.LittleEndian);
            ParentHash = reader.ReadBytes(0x14);
            TotalBlockAllocated = reader.ReadInt32();
            TotalUnusedBlocks = reader.ReadInt32();
        }

        #endregion

        #region Functions

        public void Save(EndianWriter writer)
        {
            writer.Write((byte)0x24);
            writer.Seek(1, System.IO.SeekOrigin.Current);
            writer.Write(new byte[] { BlockSeperation, (byte)DirectoryBlockCount, (byte)(DirectoryBlockCount >> 8) });
            writer.WriteInt24(DirectoryBlock, EndianStyle.LittleEndian);
            writer.Write(ParentHash);
            writer.Write(TotalBlockAllocated);
            writer.Write(TotalUnusedBlocks);
        }

        #endregion
    }
}
