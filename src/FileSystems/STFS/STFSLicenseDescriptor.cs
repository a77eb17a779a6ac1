namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains information about a license assigned to a STFS container.
    /// </summary>
    public struct STFSLicenseDescriptor
    {
        /// <summary>
        /// The ID of the license.
        /// </summary>
        public long LicenseId;

        /// <summary>
        /// The bits of the license.
        /// </summary>
        public int LicenseBits;

        /// <summary>
        /// The flags of the license.
        /// </summary>
        public int LicenseFlags;
    };
}
