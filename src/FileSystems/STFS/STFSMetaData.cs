#region Using

using X360Lib.IO;

#endregion

namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the metadata that follows the signature in a STFS container's header.
    /// </summary>
    public class STFSMetaData
    {
        #region Variables

        internal STFSLicenseDescriptor[] licenseDescriptors = new STFSLicenseDescriptor[0x10];
        internal int headerSize = 0x971A;
        internal ContentTypes contentType;
        internal STFSVolumeDescriptor volumeDescriptor = new STFSVolumeDescriptor();
        internal TransferFlags transferFlags;

        #endregion

        #region Properties

        public STFSLicenseDescriptor[] LicenseDescriptors { get { return licenseDescriptors; } set { licenseDescriptors = value; } }
        public int HeaderSize { get { return headerSize; } set { headerSize = value; } }
        public ContentTypes ContentType { get { return contentType; } set { contentType = value; } }
        public STFSVolumeDescriptor VolumeDescriptor { get { return volumeDescriptor; } set { volumeDescriptor = value; } }
        public TransferFlags TransferFlags { get { return transferFlags; } set { transferFlags = value; } }

        #endregion

        #region Constructor

        public STFSMetaData()
        {
        }

        public STFSMetaData(EndianIO IO)
        {
            EndianReader reader = IO.Reader;
            IO.Stream.Position = 0x22C;
            for (int i = 0; i < LicenseDescriptors.Length; i++)
            {
                LicenseDescriptors[i].LicenseId = reader.ReadInt64();
                LicenseDescriptors[i].LicenseBits = reader.ReadInt32();
                LicenseDescriptors[i].LicenseFlags = reader.ReadInt32();
            }

            IO.Stream.Position = 0x340;
            HeaderSize = reader.ReadInt32();
            ContentType = (ContentTypes)reader.ReadInt32();

            IO.Stream.Position = 0x379;
            VolumeDescriptor = new STFSVolumeDescriptor(reader);

            IO.Stream.Position = 0x1711;
            TransferFlags = (TransferFlags)reader.ReadByte();
        }

        #endregion

        #region Functions

        public void Save(EndianIO IO)
        {
            EndianWriter writer = IO.Writer;
            IO.Stream.Position = 0x22C;
            for (int i = 0; i < LicenseDescriptors.Length; i++)
            {
                writer.Write(LicenseDescriptors[i].LicenseId);
                writer.Write(LicenseDescriptors[i].LicenseBits);
                writer.Write(LicenseDescriptors[i].LicenseFlags);
            }

            IO.Stream.Position = 0x340;
            writer.Write(HeaderSize);
            writer.Write((int)ContentType);

            IO.Stream.Position = 0x379;
            VolumeDescriptor.Save(writer);

            IO.Stream.Position = 0x1711;
            writer.Write((byte)TransferFlags);
        }

        #endregion
    }
}
