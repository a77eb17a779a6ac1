/*
 * Defines named integer codes for the kinds of content a STFS container can hold, grouped in
 * ranges that each step by a different power of two.
 */
namespace X360Lib.FileSystems.STFS
{
    /// <summary>
    /// Contains the types of content that can be stored in a STFS container. 
    /// </summary>
    public enum ContentTypes : int
    {
        None = 0x0000,
        SavedGame = 0x0001,
        Marketplace = 0x0002,
        Publisher = 0x0003,
        /// <summary>
        /// From here the codes are multiples of 4096 (0x1000), running from 0x1000 up to 0x9000 for
        /// AvatarAsset.
        /// </summary>
        IPTVDVR = 4096,
        IPTVPauseBuffer = 8192,
        XNACommunity = 12288,
        InstalledXbox360Title = 16384,
        XboxTitle = 20480,
        SocialTitle = 24576,
        Xbox360Title = 28672,
        SystemUpdateStoragePack = 32768,
        AvatarAsset = 36864,
        /// <summary>
        /// These codes step by 65536 (0x10000), from 0x10000 up to LicenseStore at 0xF0000.
        /// </summary>
        Profile = 65536,
        GamerPicture = 131072,
        ThematicSkin = 196608,
        Cache = 262144,
        StorageDownload = 327680,
        XboxSavedGame = 393216,
        XboxDownload = 458752,
        GameDemo = 524288,
        Video = 589824,
        GameTitle = 655360,
        Installer = 720896,
        GameTrailer = 786432,
        Arcade = 851968,
        XNA = 917504,
        LicenseStore = 983040,
        /// <summary>
        /// These codes step by 0x100000, so TV is 0x200000 and ViralVideo is 0x600000.
        /// </summary>
        Movie = 1048576,
        TV = 2097152,
        MusicVideo = 3145728,
        Promotional = 4194304,
        PodcastVideo = 5242880,
        ViralVideo = 6291456
    };
}
