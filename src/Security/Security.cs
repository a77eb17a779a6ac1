namespace X360Lib.Security
{
    /// <summary>
    /// Computes the hashes that a package keeps of its blocks and hash tables.
    /// </summary>
    public static class Security
    {
        #region Functions

        public static byte[] SHA1(byte[] Data)
        {
            return System.Security.Cryptography.SHA1.HashData(Data);
        }

        #endregion
    }
}
