using System.Runtime.InteropServices;

namespace Jalnovel.RFID.Driver.HID
{
    /// <summary>
    /// PC/SC constants and structures, and the Mifare keys the driver loads into the reader.
    /// </summary>
    public static class HIDConstants
    {
        public const uint SCARD_SCOPE_SYSTEM = 2;
        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_PROTOCOL_T1 = 2;

        /// <summary>
        /// The Mifare transport key that blank cards carry.
        /// </summary>
        public static readonly byte[] KEY_DEFAULT = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// Placeholder: the site's Jalnovel key A is not part of this source; set the real key here.
        /// </summary>
        public static readonly byte[] KEY_JALNOVEL_A = { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11 };

        /// <summary>
        /// Placeholder: the site's Jalnovel key B is not part of this source; set the real key here.
        /// </summary>
        public static readonly byte[] KEY_JALNOVEL_B = { 0x22, 0x22, 0x22, 0x22, 0x22, 0x22 };

        /// <summary>
        /// Placeholder: the site's CSCS sector 5 key A is not part of this source; set the real key
        /// here.
        /// </summary>
        public static readonly byte[] KEY_CSCS_SECTOR5_A = { 0x33, 0x33, 0x33, 0x33, 0x33, 0x33 };

        /// <summary>
        /// Placeholder: the site's CSCS sector 5 key B is not part of this source; set the real key
        /// here.
        /// </summary>
        public static readonly byte[] KEY_CSCS_SECTOR5_B = { 0x44, 0x44, 0x44, 0x44, 0x44, 0x44 };

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string RdrName;
            public string UserData;
            public uint RdrCurrState;
            public uint RdrEventState;
            public uint ATRLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] ATRValue;
        }
    }
}
