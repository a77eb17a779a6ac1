#region Using

using X360Lib.IO;

#endregion

namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the signed header of a STFS container, which starts with the package's magic.
    /// </summary>
    public class STFSPackageHeader
    {
        #region Variables

        internal PackageTypes packageType;

        #endregion

        #region Properties

        public PackageTypes PackageType { get { return packageType; } set { packageType = value; } }

        #endregion

        #region Constructor

        public STFSPackageHeader()
        {
        }

        public STFSPackageHeader(EndianIO IO, PackageTypes PackageType)
        {
            this.PackageType = PackageType;
        }

        #endregion

        #region Functions

        public void Save(EndianIO IO)
        {
            IO.Stream.Position = 0;
            IO.Writer.Write((int)PackageType);
        }

        #endregion
    }
}
