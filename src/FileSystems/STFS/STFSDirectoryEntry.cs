/*
 * Holds one 64-byte directory record of an STFS package and converts it to and from its stored
 * form. The record is a 40-byte ASCII name, a flags byte, three 24-bit little-endian numbers, a
 * 16-bit parent index, a 32-bit size and two 4-byte timestamps, with the other multi-byte fields
 * big-endian. The flags byte packs the name length into its low six bits and attribute bits above
 * them. Index is not stored in the record; the package sets it from the entry's list position.
 */
#region Using

using System;
using System.Text;

using X360Lib.IO;
using X360Lib.Globals;

#endregion

namespace X360Lib.FileSystems.STFS
{
    public class STFSDirectoryEntry
    {
        #region Variables
        /// <summary>
        /// Fixed 40-byte name field; bytes past the name stay zero.
        /// </summary>
        internal byte[] fileNameBytes = new byte[0x28];
        internal byte[] createTimestamp;
        internal byte[] modTimestamp;

        /// <summary>
        /// Bits 0 to 5 hold the name length, bit 6 UnknownAttribute, bit 7 the directory flag.
        /// </summary>
        internal byte flags;
        internal int currentBlocksAllocated;
        internal int totalBlocksAllocated;
        internal int blockNumber;
        internal short directoryIndex;
        internal int fileSize;
        internal int index;
        #endregion

        #region Member Data
        public string FileName
        {
            get
            {
                // Only the first FileNameLength bytes form the name, so a blank slot with length 0
                // reads as an empty string.
                return System.Text.Encoding.ASCII.GetString(fileNameBytes, 0, FileNameLength);
            }
            set
            {
                // Names over 40 characters throw; shorter ones are zero-padded to the full field.
                if (value.Length > 0x28)
                    throw new Exception(X360Lib.Language.Language.GetString("RES_STRING_RENAME_FILENAME"));

                byte[] newValue = new byte[0x28];
                System.Text.Encoding.ASCII.GetBytes(value, 0, value.Length, newValue, 0);
                fileNameBytes = newValue;
                FileNameLength = value.Length;
            }
        }
        private byte Flags { get { return flags; } set { flags = value; } }
        public int CurrentBlocksAllocated { get { return currentBlocksAllocated; } set { currentBlocksAllocated = value; } }
        public int TotalBlocksAllocated { get { return totalBlocksAllocated; } set { totalBlocksAllocated = value; } }
        public int BlockNumber { get { return blockNumber; } set { blockNumber = value; } }
        public short DirectoryIndex { get { return directoryIndex; } set { directoryIndex = value; } }
        public int FileSize { get { return fileSize; } set { fileSize = value; } }
        public DateTime CreateTime { get { return Globals.Globals.GetDateTime(createTimestamp); } set { createTimestamp = Globals.Globals.GetTimestamp(value); } }
        public DateTime ModTime { get { return Globals.Globals.GetDateTime(modTimestamp); } set { modTimestamp = Globals.Globals.GetTimestamp(value); } }
        public int Index { get { return index; } set { index = value; } }

        public int FileNameLength
        {
            get
            {
                // Name length from the low six bits, e.g. flags 0x85 give 5.
                return Flags & 0x3F;
            }
            set
            {
                Flags ^= (byte)FileName.Length;
                Flags ^= (byte)value;
            }
        }
        public int Attributes
        {
            get
            {
                // Both top bits as a value from 0 to 3, e.g. 0x85 >> 6 = 2.
                return (Flags >> 6);
            }
            set
            {
                Flags = (byte)((Flags & 0x3F) | ((value & 0x03) << 6));
            }
        }
        public bool UnknownAttribute
        {
            get
            {
                return (Flags & 0x40) == 0x40;
            }
            set
            {
                Flags = (byte)((Flags & 0xBF) | (value == true ? 0x40 : 0x00));
            }
        }
        public bool IsDirectory
        {
            get
            {
                // Tests bit 7 only, so Attributes 2 and 3 both mean a directory.
                return ((Attributes >> 1) == 1);
            }
            set
            {
                // Keeps bit 6 and sets or clears bit 7.
                Attributes = (Attributes & 0x01) | (value == true ? 0x02 : 0x00);
            }
        }
        public bool IsValidEntry
        {
            get
            {
                // A zero name length marks a free or deleted slot, which the package reuses for
                // new entries.
                return (FileNameLength != 0);
            }
        }
        public bool IsDeletedDirent
        {
            get
            {
                return !IsValidEntry;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Blank entry: zero name length and flags make it a free slot, with zeroed timestamps.
        /// </summary>
        public STFSDirectoryEntry()
        {
            createTimestamp = new byte[0x04];
            modTimestamp = new byte[0x04];
        }

        public STFSDirectoryEntry(EndianReader reader)
        {
            // Field order must match ToArray: 40 + 1 + 3 * 3 + 2 + 4 + 4 + 4 = 64 bytes.
            fileNameBytes = reader.ReadBytes(0x28);
            Flags = reader.ReadByte();
            CurrentBlocksAllocated = reader.ReadInt24(EndianStyle.LittleEndian);
            TotalBlocksAllocated = reader.ReadInt24(EndianStyle.LittleEndian);
            BlockNumber = reader.ReadInt24(EndianStyle.LittleEndian);
            DirectoryIndex = reader.ReadInt16();
            FileSize = reader.ReadInt32();
            createTimestamp = reader.ReadBytes(0x04);
            modTimestamp = reader.ReadBytes(0x04);
        }

        #endregion

        #region Public Functions

        public byte[] ToArray()
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            EndianWriter writer = new EndianWriter(stream, EndianStyle.BigEndian);
            writer.Write(fileNameBytes);
            writer.Write(Flags);
            writer.WriteInt24(CurrentBlocksAllocated, EndianStyle.LittleEndian);
            writer.WriteInt24(TotalBlocksAllocated, EndianStyle.LittleEndian);
            writer.WriteInt24(BlockNumber, EndianStyle.LittleEndian);
            writer.Write(DirectoryIndex);
            writer.Write(FileSize);
            writer.Write(createTimestamp);
            writer.Write(modTimestamp);
            return stream.ToArray();
        }

        #endregion
    }
}
