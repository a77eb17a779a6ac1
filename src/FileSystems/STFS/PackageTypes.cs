namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains package ids for STFS Container Formats.
    /// </summary>
    public enum PackageTypes : int
    {
        /// <summary>
        /// The container has been signed by the console's Private key.
        /// </summary>
        Console_Signed = 0x434F4E20,

        /// <summary>
        /// The container has been signed by the LIVE Private key.
        /// </summary>
        LIVE_Signed = 0x4C495645,

        /// <summary>
        /// The container has been signed by the Microsoft's Private Key.
        /// </summary>
        PIRS_Signed = 0x50495253
    };
}
