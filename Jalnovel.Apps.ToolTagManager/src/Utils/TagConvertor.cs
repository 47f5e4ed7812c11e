/*
 * Converts an ExtendedToolTag to and from its binary tag image. ToByteArray writes a "TAG" sync
 * and a type byte. It then writes either the tool layout (112 bytes in all) or the safe-zone
 * layout (48 bytes) through TagByteGenerator. PopulateTag reads the same fields back, in the same
 * order, with BinaryReader and TagDecoder. ToHexString renders the bytes as text. Writes and reads
 * must keep the same order and widths, because resizing or moving one field shifts every field
 * after it.
 */
using Jalnovel.Apps.ToolTagManager.Models;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalnovel.Apps.ToolTagManager.Utils
{
    public static class TagConvertor
    {
        public static string ToHexString(ExtendedToolTag tag)
        {
            var bytes = ToByteArray(tag);
            var hex = new StringBuilder();
            foreach (byte bt in bytes)
            {
                // "X2" gives two uppercase hex digits per byte, so a tool tag becomes 224
                // characters.
                hex.Append(bt.ToString("X2"));
            }

            return hex.ToString();
        }

        public static byte[] ToByteArray(ExtendedToolTag tag)
        {
            var tagBytes = new List<byte>();

            TagByteGenerator.WriteSync(tagBytes);
            TagByteGenerator.WriteTagType(tagBytes, tag.TagType);

            if (tag.TagType == TagTypeName.Tool)
            {
                // length sync + typetag = 4
                TagByteGenerator.WriteToolId(tagBytes, tag.ToolId);
                // Two reserved bytes follow the 16-byte id, so the vibration factor starts at
                // offset 22.
                TagByteGenerator.WriteReserved(tagBytes, 2);
                TagByteGenerator.WriteVibrationCorrectionFactor(tagBytes, tag.VibrationCorrectionFactor);
                // Dose arrives already rounded to one decimal by the model's getter.
                TagByteGenerator.WriteDose(tagBytes, tag.Dose);
                TagByteGenerator.WriteDoseSource(tagBytes);
                TagByteGenerator.WriteDate(tagBytes, tag.CreatedDate);
                // Five packed text fields of 11 bytes each take up 55 bytes, and each holds up to
                // 16 characters.
                TagByteGenerator.WritePackedText(tagBytes, tag.ToolDescription, 11);
                TagByteGenerator.WritePackedText(tagBytes, tag.ToolManufacturer, 11);
                TagByteGenerator.WritePackedText(tagBytes, tag.ToolModel, 11);
                TagByteGenerator.WritePackedText(tagBytes, tag.Owner, 11);
                TagByteGenerator.WritePackedText(tagBytes, tag.ServiceTech, 11);
                TagByteGenerator.WriteDate(tagBytes, tag.LastServiced);
                TagByteGenerator.WriteDate(tagBytes, tag.NextService);
                TagByteGenerator.WriteNoiseLevel(tagBytes, tag.NoiseLevel);
                TagByteGenerator.WriteNoiseSource(tagBytes);
                TagByteGenerator.WriteSensitivity(tagBytes);
                TagByteGenerator.WriteWeight(tagBytes, tag.Weight);
                // One last reserved byte brings the tool layout to 112 bytes.
                TagByteGenerator.WriteReserved(tagBytes);
            }
            else
            {
                // The zone type fills the low bits, and the top bit, 0x80, records that both
                // coordinates follow.
                var zonetype = (byte)tag.ZoneType;
                if (tag.Latitude != null && tag.Longitude != null)
                {
                    zonetype = (byte)(zonetype | 0x80);
                }

                tagBytes.Add(zonetype);
                TagByteGenerator.WriteString(tagBytes, tag.Location, 32);
                TagByteGenerator.WriteUInt16(tagBytes, (ushort)tag.MinutesValid);
                // Coordinates always take 8 bytes, written as zeros when absent, so a safe-zone
                // tag is 4 + 1 + 32 + 2 + 8 + 1 = 48 bytes.
                TagByteGenerator.WriteNullableSingle(tagBytes, tag.Latitude);
                TagByteGenerator.WriteNullableSingle(tagBytes, tag.Longitude);
                TagByteGenerator.WriteReserved(tagBytes);
            }

            return tagBytes.ToArray();
        }

        /// <summary>
        /// Reads the fields in the order ToByteArray writes them and assigns them through the
        /// properties, so validation and change notices run. In a safe zone without the geo flag,
        /// Latitude and Longitude keep whatever values the tag already held.
        /// </summary>
        public static void PopulateTag(ExtendedToolTag tag, byte[] tagBytes)
        {
            var binaryreader = new BinaryReader(new MemoryStream(tagBytes));
            var buffer = new byte[3];
            binaryreader.Read(buffer, 0, 3);
            // The three sync bytes are stored as read, without any check against "TAG".
            tag.Sync = Encoding.ASCII.GetString(buffer);
            tag.TagType = (TagTypeName)binaryreader.ReadByte();

            if (tag.TagType == TagTypeName.Tool)
            {
                buffer = new byte[16];
                binaryreader.Read(buffer, 0, 16);
                tag.ToolId = TagDecoder.ReadText(buffer);
                // Skips the two reserved bytes after the tool id.
                binaryreader.ReadBytes(2);
                buffer = new byte[4];
                binaryreader.Read(buffer, 0, 4);
                tag.VibrationCorrectionFactor = TagDecoder.ReadVibrationCorrectionFactor(buffer);
                buffer = new byte[4];
                binaryreader.Read(buffer, 0, 4);
                tag.Dose = TagDecoder.ReadDose(buffer);
                // BinaryReader reads little-endian, so the bytes 5, 0 from WriteDoseSource come
                // back as 5.
                tag.DoseSource = binaryreader.ReadInt16();
                // Reuses the 4-byte buffer for the creation date.
                binaryreader.Read(buffer, 0, 4);
                // ReadDateTime always returns a value, so this cast cannot meet a null.
                tag.CreatedDate = (System.DateTime)TagDecoder.ReadDateTime(buffer);
                buffer = new byte[11];
                binaryreader.Read(buffer, 0, 11);
                tag.ToolDescription = TagDecoder.ReadPackedText(buffer);
                binaryreader.Read(buffer, 0, 11);
                tag.ToolManufacturer = TagDecoder.ReadPackedText(buffer);
                binaryreader.Read(buffer, 0, 11);
                tag.ToolModel = TagDecoder.ReadPackedText(buffer);
                binaryreader.Read(buffer, 0, 11);
                tag.Owner = TagDecoder.ReadPackedText(buffer);
                binaryreader.Read(buffer, 0, 11);
                tag.ServiceTech = TagDecoder.ReadPackedText(buffer);
                buffer = new byte[4];
                binaryreader.Read(buffer, 0, 4);
                tag.LastServiced = (System.DateTime)TagDecoder.ReadDateTime(buffer);
                binaryreader.Read(buffer, 0, 4);
                tag.NextService = (System.DateTime)TagDecoder.ReadDateTime(buffer);
                // Noise level and weight are read as raw ints; noise source reads 3 and
                // sensitivity reads 0 from the bytes the generator writes. The final reserved byte
                // is not read.
                tag.NoiseLevel = binaryreader.ReadInt32();
                tag.NoiseSource = binaryreader.ReadInt16();
                tag.Sensitivity = binaryreader.ReadInt16();
                tag.Weight = binaryreader.ReadInt32();
            }
            else
            {
                var zoneType = binaryreader.ReadByte();
                // Clears the geo flag to recover the zone type, then tests the flag to decide
                // whether coordinates follow.
                tag.ZoneType = (SafeZoneTypeName)(zoneType & ~0x80);
                var hasGeoLocation = (zoneType & 0x80) != 0;

                buffer = new byte[32];
                binaryreader.Read(buffer, 0, 32);
                tag.Location = TagDecoder.ReadText(buffer);
                tag.MinutesValid = binaryreader.ReadUInt16();
                if (hasGeoLocation)
                {
                    tag.Latitude = binaryreader.ReadSingle();
                    tag.Longitude = binaryreader.ReadSingle();
                }
            }
        }        
    }
}
