#region Using

using System;
using System.IO;

#endregion

namespace X360Lib.IO
{
    /// <summary>
    /// Reads numbers from a stream in a chosen endian style.
    /// </summary>
    public class EndianReader : BinaryReader
    {
        #region Variables

        internal EndianStyle endianStyle;

        #endregion

        #region Properties

        public EndianStyle EndianStyle { get { return endianStyle; } set { endianStyle = value; } }

        #endregion

        #region Constructor

        public EndianReader(Stream Stream, EndianStyle EndianStyle)
            : base(Stream, System.Text.Encoding.ASCII, true)
        {
            this.EndianStyle = EndianStyle;
        }

        #endregion

        #region Functions

        public override short ReadInt16()
        {
            return BitConverter.ToInt16(ReadOrdered(2, EndianStyle), 0);
        }

        public override int ReadInt32()
        {
            return BitConverter.ToInt32(ReadOrdered(4, EndianStyle), 0);
        }

        public override long ReadInt64()
        {
            return BitConverter.ToInt64(ReadOrdered(8, EndianStyle), 0);
        }

        public int ReadInt24(EndianStyle EndianStyle)
        {
            byte[] data = ReadOrdered(3, EndianStyle);
            return data[0] | (data[1] << 8) | (data[2] << 16);
        }

        private byte[] ReadOrdered(int count, EndianStyle style)
        {
            byte[] data = ReadBytes(count);
            if (data.Length != count)
                throw new EndOfStreamException();
            if ((style == EndianStyle.BigEndian) == BitConverter.IsLittleEndian)
                Array.Reverse(data);
            return data;
        }

        #endregion
    }
}
