#region Using

using System.IO;

#endregion

namespace X360Lib.IO
{
    /// <summary>
    /// Opens a file, a stream or a byte array for reading and writing in a chosen endian style.
    /// </summary>
    public class EndianIO
    {
        #region Variables

        internal string fileName;
        internal Stream stream;
        internal bool ownsStream;
        internal EndianStyle endianStyle;
        internal EndianReader reader;
        internal EndianWriter writer;
        internal bool opened;

        #endregion

        #region Properties

        public Stream Stream { get { return stream; } set { stream = value; } }
        public EndianStyle EndianStyle { get { return endianStyle; } set { endianStyle = value; } }
        public EndianReader Reader { get { return reader; } set { reader = value; } }
        public EndianWriter Writer { get { return writer; } set { writer = value; } }
        public bool Opened { get { return opened; } set { opened = value; } }

        #endregion

        #region Constructor

        public EndianIO(string FileName, EndianStyle EndianStyle)
        {
            fileName = FileName;
            this.EndianStyle = EndianStyle;
        }

        public EndianIO(string FileName, EndianStyle EndianStyle, FileMode FileMode)
            : this(FileName, EndianStyle)
        {
            Open(FileMode);
        }

        public EndianIO(Stream Stream, EndianStyle EndianStyle)
        {
            this.Stream = Stream;
            this.EndianStyle = EndianStyle;
        }

        public EndianIO(byte[] Buffer, EndianStyle EndianStyle)
            : this(new MemoryStream(Buffer), EndianStyle)
        {
        }

        #endregion

        #region Functions

        public void Open()
        {
            Open(FileMode.Open);
        }

        public void Open(FileMode FileMode)
        {
            if (Opened)
                return;

            if (fileName != null)
            {
                Stream = new FileStream(fileName, FileMode, FileAccess.ReadWrite);
                ownsStream = true;
            }
            else
                Stream.Position = 0;

            Reader = new EndianReader(Stream, EndianStyle);
            Writer = new EndianWriter(Stream, EndianStyle);
            Opened = true;
        }

        public void Close()
        {
            if (!Opened)
                return;

            Writer.Flush();
            if (ownsStream)
                Stream.Dispose();
            Opened = false;
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)Stream).ToArray();
        }

        #endregion
    }
}
