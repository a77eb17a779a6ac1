namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains bits that describe how a file in the STFS container is allocated in the block-tree format.
    /// </summary>
    public enum HashFlags : byte
    {
        /// <summary>
        /// The file has not be allocated.
        /// </summary>
        Unallocated = 0,

        /// <summary>
        /// The file has been allocated but is free to be overwritten when new files are allocated.
        /// </summary>
        AllocatedFree,

        /// <summary>
        /// The file has been allocated and is in use by a previous extraction/creation.
        /// </summary>
        AllocatedInUseOld,

        /// <summary>
        /// The file has been allocated and is in use by the current extraction/creation.
        /// </summary>
        AllocatedInUseCurrent,
    };
}
