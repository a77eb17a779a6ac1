namespace X360Lib.IO
{
    /// <summary>
    /// Contains the endian styles that determine how a number is stored in file.
    /// </summary>
    public enum EndianStyle
    {
        /// <summary>
        /// The number is served in little endian order.
        /// </summary>
        LittleEndian = 0,

        /// <summary>
        /// The number is served in big endian order.
        /// </summary>
        BigEndian
    };
}
