namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the hash of one block and, in four bytes of flags, its state and the next block of its chain.
    /// </summary>
    public struct HashEntry
    {
        #region Variables

        internal byte[] hash;
        internal byte[] flags;

        #endregion

        #region Properties

        public byte[] Hash { get { return hash; } set { hash = value; } }
        public byte[] Flags { get { return flags; } set { flags = value; } }

        /// <summary>
        /// The state of the block, in the top two bits of the first flag byte.
        /// </summary>
        public HashFlags HashFlags
        {
            get
            {
                return (HashFlags)(flags[0] >> 6);
            }
            set
            {
                flags[0] = (byte)((flags[0] & 0x3F) | ((int)value << 6));
            }
        }

        /// <summary>
        /// The next block of the chain, a big-endian 24-bit number after the first flag byte.
        /// </summary>
        public int NextBlockNumber
        {
            get
            {
                return (flags[1] << 16) | (flags[2] << 8) | flags[3];
            }
            set
            {
                flags[1] = (byte)(value >> 16);
                flags[2] = (byte)(value >> 8);
                flags[3] = (byte)value;
            }
        }

        /// <summary>
        /// On an entry above level 0, which of the two copies of the child hash table is current (bit 6 of the first flag byte).
        /// </summary>
        public int Level0Index
        {
            get
            {
                return (flags[0] >> 6) & 1;
            }
            set
            {
                flags[0] = (byte)((flags[0] & ~0x40) | ((value & 1) << 6));
            }
        }

        public int LevelNCurrentInUse { get { return Level0Index; } set { Level0Index = value; } }
        public bool Empty { get { return HashFlags == HashFlags.Unallocated; } }

        #endregion

        #region Constructor

        public HashEntry(bool Blank)
        {
            hash = new byte[0x14];
            flags = new byte[0x04];
        }

        #endregion
    }
}
