using System;

namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the possible transfer flags the container supports.
    /// </summary>
    [Flags]
    public enum TransferFlags : byte
    {
        /// <summary>
        /// Contains no bits, so no features are enabled.
        /// </summary>
        None = 0,

        /// <summary>
        /// Allows a container to have files with no permissions be moved to another device.
        /// </summary>
        MoveOnlyTransfer = 0x20,

        /// <summary>
        /// Only allows a container to be moved to another device.
        /// If the flag is not set, the container can't be transfered without a profile being signed in.
        /// </summary>
        DeviceTransfer = 0x40,

        /// <summary>
        /// The container cannot be transfered to another device, and requires a profile to be signed in.
        /// </summary>
        ProfileTransfer = 0x80
    };
}
