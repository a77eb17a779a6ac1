#region Using

using System;

#endregion

namespace X360Lib.Globals
{
    /// <summary>
    /// Converts times to and from the FAT date and time that packages store in big-endian order.
    /// </summary>
    public static class Globals
    {
        #region Functions

        public static byte[] GetTimestamp(DateTime DateTime)
        {
            int date = ((DateTime.Year - 1980) << 9) | (DateTime.Month << 5) | DateTime.Day;
            int time = (DateTime.Hour << 11) | (DateTime.Minute << 5) | (DateTime.Second / 2);
            return new byte[] { (byte)(date >> 8), (byte)date, (byte)(time >> 8), (byte)time };
        }

        public static DateTime GetDateTime(byte[] Timestamp)
        {
            int date = (Timestamp[0] << 8) | Timestamp[1];
            int time = (Timestamp[2] << 8) | Timestamp[3];
            return new DateTime((date >> 9) + 1980, (date >> 5) & 0x0F, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
        }

        #endregion
    }
}
