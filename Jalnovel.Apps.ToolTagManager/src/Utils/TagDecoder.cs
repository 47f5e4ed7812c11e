/*
 * Reverses TagByteGenerator's field encodings: dose, vibration factor, packed date, reversed
 * zero-terminated ASCII and 11-bit packed text. Each method takes only one field's bytes, as
 * PopulateTag cuts them. The constants, date base and character table must stay equal to the
 * encoder's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalnovel.Apps.ToolTagManager.Utils
{
    public static class TagDecoder
    {
        private static DateTime dateBase = new DateTime(2000, 1, 1, 0, 0, 0);
        private static string characterLookupTable = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ#&()-./:";

        public static float ReadDose(byte[] bytes)
        {
            // Inverts the dose formula: 910 gives √(910 * 28800 / 16 / 262144) ≈ 2.4997.
            // Truncation on write makes this slightly low, and the Dose getter rounds it to 2.5.
            return (float)Math.Sqrt(BitConverter.ToInt32(bytes, 0) * 8d * 60d * 60d / 16d / 262144d);
        }

        public static float? ReadVibrationCorrectionFactor(byte[] bytes)
        {
            return BitConverter.ToSingle(bytes, 0);
        }

        public static DateTime? ReadDateTime(byte[] bytes)
        {
            // Masks to 6 bits for seconds and minutes, 5 bits for hours and 15 bits for days. For
            // example 143621 gives 2000-01-02 03:04:05, and four zero bytes give 1 January 2000.
            var value = BitConverter.ToUInt32(bytes, 0);
            int seconds = (int)(value & 0x3f);
            int minutes = (int)((value >> 6) & 0x3f);
            int hours = (int)((value >> 12) & 0x1f);
            int days = (int)((value >> 17) & 0x7FFF);
            return dateBase.Add(new TimeSpan(days, hours, minutes, seconds));
        }

        /// <summary>
        /// Takes the bytes up to the first zero, trims spaces at both ends, then reverses them.
        /// This undoes WriteString's reversal, so '2','1','B','A',0… gives "AB12". An all-zero
        /// field gives an empty string.
        /// </summary>
        public static string ReadText(byte[] data)
        {
            int terminatorPos = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                {
                    terminatorPos = i;
                    break;
                }
            }

            return new string(Encoding.ASCII.GetString(data, 0, terminatorPos).Trim().ToCharArray().Reverse().ToArray());
        }

        public static string ReadPackedText(byte[] bytes)
        {
            // BitArray lists each byte's least significant bit first; the loop flips every byte so
            // bits run most significant first, as the encoder wrote them.
            BitArray bitArray = new BitArray(bytes);
            List<bool> bits = new List<bool>(bytes.Length * 8);

            // reverse the bits in each byte to get the correct sequence
            for (int i = 0; i < bitArray.Length; i += 8)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    bits.Add(bitArray[i + bit]);
                }
            }

            var text = new StringBuilder();
            // Reads 11 bits per pair; 11 bytes give exactly 8 pairs, and any bits short of 11 at
            // the end count as zeros.
            for (int i = 0; i < bits.Count; i += 11)
            {
                var val = Convert11BitUShort(bits, i);
                text.Append(DecodeCharacterPair(val));
            }

            // Padding decodes to spaces, which are trimmed off; a field that is all spaces gives
            // null.
            string result = text.ToString().TrimEnd();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        private static ushort Convert11BitUShort(List<bool> bitArray, int startOffset)
        {
            ushort val = 0;
            for (int i = 0; i < 11; i++)
            {
                val = (ushort)(val << 1);

                if (startOffset + i < bitArray.Count)
                {
                    ushort b = (ushort)(bitArray[startOffset + i] ? 1 : 0);
                    val = (ushort)(val | b);
                }
            }

            return val;
        }

        private static string DecodeCharacterPair(ushort value)
        {
            // The remainder selects the first character and the quotient the second, so 551 gives
            // rem 11 'A' and div 12 'B', which is "AB".
            var rem = value % characterLookupTable.Length;
            var div = value / characterLookupTable.Length;

            // The low part is the first character and the high part is the second. Values of 2025
            // or more, from blank or damaged memory, are no pair and read as two spaces.
            if (div >= characterLookupTable.Length)
            {
                return "  ";
            }

            return string.Empty + characterLookupTable[rem] + characterLookupTable[div];
        }
    }
}
