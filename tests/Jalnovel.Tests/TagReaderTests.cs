/*
 * Writes tool and safe-zone records through TagReaderContext, reads them back with a new context
 * and decodes them with TagConvertor to compare each field. Before each test, StandIn.PutOnReader
 * rewrites the reader file with the reader and card the context should see. Test parallelism is
 * off for the assembly, so one test cannot overwrite another's reader file. Other tests check the
 * packed text encoding, a failed write with no card, and CardChanged as a card arrives and leaves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jalnovel.Apps.ToolTagManager.Models;
using Jalnovel.Apps.ToolTagManager.Utils;
using Jalnovel.RFID.Driver;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// Tool and safe-zone records on stand-in ISO 15693 tags, through the tool tag reader.
    /// </summary>
    public class TagReaderTests
    {
        /// <summary>
        /// Describes an ISO 15693 card with the given UID as key=value lines in the reader file.
        /// </summary>
        private static void PutTag(string uid)
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=iso15693", "uid=" + uid, "atr=14");
        }

        /// <summary>
        /// The record is written with one context and read with a second one, so the data compared
        /// comes from a new context's read of the card.
        /// </summary>
        private static ExtendedToolTag WriteAndReadBack(ExtendedToolTag tag)
        {
            PutTag("E004010012345678");
            Assert.True(new TagReaderContext().WriteTag(TagConvertor.ToByteArray(tag)).IsSuccess);

            var reader = new TagReaderContext();
            Assert.Equal("E004010012345678", reader.TagUID);
            var readBack = new ExtendedToolTag();
            // PopulateTag fills the empty record from the raw bytes read off the card.
            TagConvertor.PopulateTag(readBack, reader.TagData);
            return readBack;
        }

        [Fact]
        public void WritesAToolRecordAndReadsItBack()
        {
            var tool = new ExtendedToolTag
            {
                ToolId = "BB-001",
                ToolDescription = "BREAKER 10KG",
                ToolManufacturer = "KESTREL TOOLS",
                ToolModel = "KB-1000",
                Owner = "YARD 2",
                Dose = 6.5f,
                VibrationCorrectionFactor = 1.25f,
                NoiseLevel = 98,
                Weight = 10400,
                CreatedDate = new DateTime(2026, 12, 14, 9, 30, 15),
                NextService = new DateTime(2027, 6, 1),
            };

            var readBack = WriteAndReadBack(tool);

            // Sync and TagType were never set on the tool, so these checks cover the values they
            // get by default or through the conversion.
            Assert.Equal("TAG", readBack.Sync);
            Assert.Equal(TagTypeName.Tool, readBack.TagType);
            Assert.Equal(tool.ToolId, readBack.ToolId);
            Assert.Equal(tool.ToolDescription, readBack.ToolDescription);
            Assert.Equal(tool.ToolManufacturer, readBack.ToolManufacturer);
            Assert.Equal(tool.ToolModel, readBack.ToolModel);
            Assert.Equal(tool.Owner, readBack.Owner);
            // ServiceTech was left unset and must come back null, not as an empty string.
            Assert.Null(readBack.ServiceTech);
            Assert.Equal(tool.Dose, readBack.Dose);
            Assert.Equal(tool.VibrationCorrectionFactor, readBack.VibrationCorrectionFactor);
            Assert.Equal(tool.NoiseLevel, readBack.NoiseLevel);
            Assert.Equal(tool.Weight, readBack.Weight);
            Assert.Equal(tool.CreatedDate, readBack.CreatedDate);
            // LastServiced is unset on both sides, so this checks that its unset value survives
            // the round trip.
            Assert.Equal(tool.LastServiced, readBack.LastServiced);
            Assert.Equal(tool.NextService, readBack.NextService);
        }

        [Fact]
        public void PackedTextKeepsToItsBytesAndPairs()
        {
            // Four bytes hold two 11-bit pairs, so four characters and not five.
            var bytes = new List<byte>();
            // The last argument is the byte count: the text is cut to what fits, and exactly that
            // many bytes are added.
            TagByteGenerator.WritePackedText(bytes, "ABCDEFGH", 4);
            Assert.Equal(4, bytes.Count);
            Assert.Equal("ABCD", TagDecoder.ReadPackedText(bytes.ToArray()));

            // A character outside the table packs as a space and leaves the pairs after it whole.
            bytes.Clear();
            // Eleven bytes are 88 bits, room for eight pairs or sixteen characters, so all seven
            // fit. The output is still padded to eleven bytes, and the decoded text shows no
            // trailing padding.
            TagByteGenerator.WritePackedText(bytes, "O'BRIEN", 11);
            Assert.Equal(11, bytes.Count);
            Assert.Equal("O BRIEN", TagDecoder.ReadPackedText(bytes.ToArray()));
        }

        [Fact]
        public void WritesASafeZoneRecordAndReadsItBack()
        {
            // TagType is set to SafeZone and the tool fields stay unset, so the conversion has to
            // handle a safe-zone record.
            var zone = new ExtendedToolTag
            {
                TagType = TagTypeName.SafeZone,
                ZoneType = SafeZoneTypeName.Enclosed,
                Location = "Gate 4 North",
                MinutesValid = 90,
                Latitude = 53.4808f,
                Longitude = -2.2426f,
            };

            var readBack = WriteAndReadBack(zone);

            Assert.Equal(TagTypeName.SafeZone, readBack.TagType);
            Assert.Equal(SafeZoneTypeName.Enclosed, readBack.ZoneType);
            Assert.Equal(zone.Location, readBack.Location);
            Assert.Equal(zone.MinutesValid, readBack.MinutesValid);
            // Floats are compared exactly, so latitude and longitude must come back bit for bit,
            // not within a tolerance.
            Assert.Equal(zone.Latitude, readBack.Latitude);
            Assert.Equal(zone.Longitude, readBack.Longitude);
        }

        [Fact]
        public void WritingWithNoTagFails()
        {
            // A card line of none leaves the reader empty, so there is no tag to write to.
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            var reader = new TagReaderContext();

            // 112 bytes is the length a detected tag's data has in StatusFollowsTheTagOnTheReader.
            var result = reader.WriteTag(new byte[112]);

            // The failed write leaves the context with no tag and null data.
            Assert.False(reader.TagDetected);
            Assert.Null(reader.TagData);
            Assert.False(result.IsSuccess);
        }

        [Fact]
        public void StatusFollowsTheTagOnTheReader()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            var reader = new TagReaderContext();
            // The event is set by each CardChanged and reset by the WaitOne that sees it, so each
            // wait uses up one change.
            var changed = new AutoResetEvent(false);
            reader.CardChanged += (sender, e) => changed.Set();

            PutTag("E004010087654321");
            // Each turn waits up to 100 ms for a change, then checks TagDetected. A change that
            // leaves no tag is skipped, and SpinUntil gives up after 10000 ms.
            Assert.True(SpinWait.SpinUntil(() => changed.WaitOne(100) && reader.TagDetected, 10000));
            Assert.Equal("E004010087654321", reader.TagUID);
            Assert.Equal(112, reader.TagData.Length);

            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            // Same wait as above, now until the context reports the card gone.
            Assert.True(SpinWait.SpinUntil(() => changed.WaitOne(100) && !reader.TagDetected, 10000));
            Assert.Null(reader.TagData);
        }
    }
}
