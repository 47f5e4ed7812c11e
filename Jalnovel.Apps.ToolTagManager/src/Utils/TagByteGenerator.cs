/*
 * Appends each field of a tag's binary image to a shared byte list, one Write method per field, so
 * the caller's order of calls fixes the layout. Numbers go through BitConverter in the machine's
 * byte order. Text is stored either as reversed ASCII padded with zeros to a fixed width, or
 * packed two characters per 11 bits through a 45-character table. Dates become one 32-bit value
 * counted from 1 January 2000. Absent values mostly become zero bytes of the same width, which
 * keeps later fields at fixed offsets; TagDecoder reverses these encodings.
 */
using Jalnovel.Apps.ToolTagManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalnovel.Apps.ToolTagManager.Utils
{
    public static class TagByteGenerator
    {
        private static DateTime _dateBase = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Index 0 is a space, so padding and unknown characters both become spaces; with 45
        /// entries the largest pair value is 44 + 44 * 45 = 2024, which fits in 11 bits. TagDecoder
        /// must hold an identical table.
        /// </summary>
        private static string characterLookupTable = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ#&()-./:";

        public static void WriteSync(List<byte> tagBytes)
        {
            // The sync marker is written unreversed, as exactly three bytes.
            var syncBytes = GetAsciiBytes("TAG", false);
            tagBytes.AddRange(syncBytes);
        }

        public static void WriteTagType(List<byte> tagBytes, TagTypeName tagType)
            => tagBytes.Add((byte)tagType);

        public static void WriteToolId(List<byte> tagBytes, string toolId)
        {
            // Pad with additional zero's, as the string needs to be reversed in the SCMIB
            WriteString(tagBytes, toolId, 16);
        }

        /// <summary>
        /// Always appends exactly maxlen bytes: the text is cut to maxlen characters, written in
        /// reverse, and followed by zero bytes. For example "AB12" with maxlen 16 gives
        /// '2','1','B','A' and then 12 zeros.
        /// </summary>
        public static void WriteString(List<byte> tagBytes, string s, int maxlen)
        {
            // Pad with additional zero bytes
            var bytes = new byte[maxlen];

            if (!string.IsNullOrEmpty(s))
            {
                // Ensure max length
                if (s.Length > maxlen)
                {
                    // Cutting before reversing keeps the start of the text, not the end.
                    s = s.Substring(0, maxlen);
                }

                // Ensure tool id is ascii encoded
                bytes = GetAsciiBytes(s, true);
            }

            for (var i = 0; i < maxlen; i++)
            {
                if (bytes.Length > i)
                {
                    tagBytes.Add(bytes[i]);
                }
                else
                {
                    tagBytes.AddRange(ByteZero());
                }
            }
        }

        public static void WriteUInt16(List<byte> tagBytes, ushort value)
        {
            tagBytes.AddRange(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// A null value still takes four bytes, all zero, which read back as 0.0.
        /// </summary>
        public static void WriteNullableSingle(List<byte> tagBytes, float? value)
        {
            if (!value.HasValue)
            {
                tagBytes.AddRange(ByteZero(4));
            }
            else
            {
                tagBytes.AddRange(BitConverter.GetBytes(value.Value));
            }
        }

        public static void WriteVibrationCorrectionFactor(List<byte> tagBytes, float? level)
        {
            // Null, and any value under 0.1 including negatives, is stored as four zero bytes.
            if (level == null || level < 0.1)
            {
                tagBytes.AddRange(ByteZero(4));
                return;
            }

            var bytes = BitConverter.GetBytes(level.Value);
            tagBytes.AddRange(bytes);
        }

        /// <summary>
        /// Stores 16 * dose² * 262144 / 28800, truncated to an int. For dose 2.5 that is 100 *
        /// 262144 / 28800 = 910.2, written as 910.
        /// </summary>
        public static void WriteDose(List<byte> tagBytes, double dose)
        {
            // dose = (LEP_E) = 16 * Exp(vAtoE,2) * 262144/ 8/ 60/ 60

            var e = 16 * dose * dose * 262144 / 8 / 60 / 60;

            tagBytes.AddRange(BitConverter.GetBytes((int)e));
        }

        /// <summary>
        /// Two bytes, the source value 5 followed by a zero checksum; PopulateTag reads them
        /// together as one 16-bit DoseSource.
        /// </summary>
        public static void WriteDoseSource(List<byte> tagBytes)
        {
            // Set dosesource to Manual
            tagBytes.Add(5);
            // Set source checksum to 0
            tagBytes.AddRange(ByteZero());
        }

        /// <summary>
        /// Null or zero gives four zero bytes; any other value is truncated to a 4-byte int.
        /// </summary>
        public static void WriteNoiseLevel(List<byte> tagBytes, double? level)
        {
            if (level == null || level == 0)
            {
                tagBytes.AddRange(ByteZero(4));
                return;
            }
            tagBytes.AddRange(BitConverter.GetBytes((int)level));
        }

        public static void WriteNoiseSource(List<byte> tagBytes)
        {
            // Set noise source to Manual
            tagBytes.Add(3);
            // Set source checksum to 0
            tagBytes.AddRange(ByteZero());
        }

        /// <summary>
        /// Always two zero bytes, whatever the model's Sensitivity holds.
        /// </summary>
        public static void WriteSensitivity(List<byte> tagBytes)
        {
            tagBytes.AddRange(ByteZero(2));
        }

        public static void WriteWeight(List<byte> tagBytes, int? weight)
        {
            if (weight == null || weight == 0)
            {
                tagBytes.AddRange(ByteZero(4));
                return;
            }

            tagBytes.AddRange(BitConverter.GetBytes(weight.Value));
        }

        public static void WritePackedText(List<byte> tagBytes, string text, int bytes)
        {
            // Each pair of characters takes 11 bits, and a last single character takes 11 bits as
            // well, so only whole pairs fit. Eleven bytes give 88 / 11 = 8 pairs, 16 characters;
            // four bytes give 2 pairs, 4 characters.
            var totalcharacters = (bytes * 8) / 11 * 2;

            if (!string.IsNullOrEmpty(text) && text.Length > totalcharacters)
            {
                text = text.Substring(0, totalcharacters);
            }

            // PackString pads its result with zeros up to the requested byte count. For example 3
            // characters make 2 groups of 11 bits, which is 22 bits or 3 bytes, followed by 8 zero
            // bytes in an 11-byte field.
            foreach (var bits in PackString(text, bytes))
            {
                tagBytes.Add((byte)bits);
            }
        }

        /// <summary>
        /// Packs seconds into bits 0–5, minutes into 6–11, hours from bit 12 and days from bit 17;
        /// sub-second parts are dropped. For example 2000-01-02 03:04:05 gives 131072 + 12288 + 256
        /// + 5 = 143621. Null gives four zero bytes.
        /// </summary>
        public static void WriteDate(List<byte> tagBytes, DateTime? dateTime)
        {
            if (dateTime.HasValue)
            {
                var totalAmount = dateTime.Value.Subtract(_dateBase);

                uint totalseconds = (uint)totalAmount.Seconds;
                uint totalMinutes = (uint)totalAmount.Minutes;
                uint totalHours = (uint)totalAmount.Hours;
                uint totalDays = (uint)totalAmount.Days;

                totalDays = totalDays << 17;
                totalHours = totalHours << 12;
                totalMinutes = totalMinutes << 6;

                var totaltime = totalDays;
                totaltime += totalHours;
                totaltime += totalMinutes;
                totaltime += totalseconds;

                tagBytes.AddRange(BitConverter.GetBytes(totaltime));
            }
            else
            {
                tagBytes.AddRange(ByteZero(4));
            }
        }

        public static void WriteReserved(List<byte> tagBytes, int numberOfBytes)
        {
            tagBytes.AddRange(ByteZero(numberOfBytes));
        }

        public static void WriteReserved(List<byte> tagBytes)
        {
            tagBytes.AddRange(ByteZero());
        }

        private static byte[] GetAsciiBytes(string text, bool reverseBytes)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            if (reverseBytes)
            {
                bytes = bytes.Reverse().ToArray();
            }

            return bytes;
        }

        private static byte[] ByteZero(int count = 1)
        {
            byte[] bytes = new byte[count];
            for (var i = 0; i < count; i++)
            {
                bytes[i] = 0x00;
            }
            return bytes;
        }

        /// <summary>
        /// A null string packs like an empty one, to all zeros; uppercasing lets lowercase letters
        /// find their table entries.
        /// </summary>
        private static List<int> PackString(string topack, int totalBytes)
        {
            topack = topack == null ? string.Empty : topack;
            topack = topack.ToUpper();
            var characters = ConvertStringToBinaryCharList(topack);
            var result = ExtractValuesFromBinaryCharList(characters);
            while (result.Count < totalBytes)
            {
                result.Add(0);
            }
            return result;
        }

        /// <summary>
        /// Builds one long bit string, most significant bit first: each pair of characters becomes
        /// 11 '0'/'1' characters. A lone last character is paired with index 0, a space.
        /// </summary>
        private static List<char> ConvertStringToBinaryCharList(string toPack)
        {
            var result = new List<char>();
            for (var i = 0; i < toPack.Length; i += 2)
            {
                var characters = new List<char>();
                characters.Add(toPack[i]);
                if (i + 1 < toPack.Length)
                {
                    // add second character to encode the pair
                    characters.Add(toPack[i + 1]);
                }

                var encoded = EncodeCharacterPair(characters);
                var binChars = ConvertToBinaryChars(encoded);

                result.AddRange(binChars);
            }

            return result;
        }

        private static char[] ConvertToBinaryChars(ushort encoded)
        {
            var binString = Convert.ToString(encoded, 2);
            while (binString.Length < 11)
            {
                binString = "0" + binString; //pad zeros
            }

            return binString.ToArray();
        }

        private static ushort EncodeCharacterPair(List<char> characters)
        {
            // A character outside the table is packed as a space, so the pair stays within 11 bits.
            var firstCharacterAsNumber = Math.Max(0, characterLookupTable.IndexOf(characters[0]));
            var secondCharacterAsNumber = characters.Count == 1 ? 0 : Math.Max(0, characterLookupTable.IndexOf(characters[1]));

            // The first character is the low part. For example "AB" gives 11 + 12 * 45 = 551.
            return (ushort)(firstCharacterAsNumber + (secondCharacterAsNumber * characterLookupTable.Length));
        }

        /// <summary>
        /// Cuts the bit string into 8-bit groups, most significant bit first. The last group is
        /// filled with zero bits, so 22 bits give 3 values.
        /// </summary>
        private static List<int> ExtractValuesFromBinaryCharList(List<char> binaryChars)
        {
            var total = (binaryChars.Count + 7) / 8;
            var result = new List<int>();
            for (int j = 0; j < total; j++)
            {
                var charString = string.Empty;
                for (int i = j * 8; i < (j * 8) + 8; i++)
                {
                    if (i < binaryChars.Count)
                    {
                        charString = charString + binaryChars[i];
                    }
                    else
                    {
                        charString = charString + "0";
                    }
                }

                var toadd = Convert.ToInt32(charString, 2);
                result.Add(toadd);
            }

            return result;
        }
    }
}
