#region Using

using System;
using System.IO;

#endregion

namespace X360Lib.IO
{
    /// <summary>
    /// Writes numbers to a stream in a chosen endian style.
    /// </summary>
    public class EndianWriter : BinaryWriter
    {
        #region Variables

        internal EndianStyle endianStyle;

        #endregion

        #region Properties

        public EndianStyle EndianStyle { get { return endianStyle; } set { endianStyle = value; } }

        #endregion

        #region Constructor

        public EndianWriter(Stream Stream, EndianStyle EndianStyle)
            : base(Stream, System.Text.Encoding.ASCII, true)
        {
            this.EndianStyle = EndianStyle;
        }

        #endregion

        #region Functions

        public override void Write(short value)
        {
            WriteOrdered(BitConverter.GetBytes(value), EndianStyle);
        }

        public override void Write(int value)
        {
            WriteOrdered(BitConverter.GetBytes(value), EndianStyle);
        }

        public override void Write(long value)
        {
            WriteOrdered(BitConverter.GetBytes(value), EndianStyle);
        }

        public void WriteInt24(int value, EndianStyle EndianStyle)
        {
            WriteOrdered(new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16) }, EndianStyle);
        }

        private void WriteOrdered(byte[] data, EndianStyle style)
        {
            if ((style == EndianStyle.BigEndian) == BitConverter.IsLittleEndian)
                Array.Reverse(data);
            base.Write(data);
        }

        #endregion
    }
}
