#region Using

using System.IO;

using X360Lib.IO;

#endregion

namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the 170 hash entries that one 0x1000-byte hash table block holds.
    /// </summary>
    public class HashTable
    {
        #region Variables

        internal HashEntry[] hashEntries = new HashEntry[0xAA];

        #endregion

        #region Properties

        public HashEntry[] HashEntries { get { return hashEntries; } set { hashEntries = value; } }

        #endregion

        #region Constructor

        public HashTable(EndianReader reader)
        {
            for (int i = 0; i < HashEntries.Length; i++)
            {
                HashEntries[i].Hash = reader.ReadBytes(0x14);
                HashEntries[i].Flags = reader.ReadBytes(0x04);
            }
        }

        #endregion

        #region Functions

        public byte[] ToArray()
        {
            MemoryStream stream = new MemoryStream(new byte[0x1000]);
            for (int i = 0; i < HashEntries.Length; i++)
            {
                stream.Write(HashEntries[i].Hash, 0, 0x14);
                stream.Write(HashEntries[i].Flags, 0, 0x04);
            }
            return stream.ToArray();
        }

        #endregion
    }
}
