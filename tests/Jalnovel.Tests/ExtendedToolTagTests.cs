/*
 * Checks ExtendedToolTag's validation. InvalidMembers runs Validate and reduces GetErrors to the
 * sorted, distinct names of the failing properties, so each test compares plain name lists. Order
 * is a minimal class for testing RequiredIf alone through the DataAnnotations Validator.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Jalnovel.Apps.ToolTagManager.Models;
using Jalnovel.WPF.Core.Validation;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// The validation rules a tag record must pass before it is written.
    /// </summary>
    public class ExtendedToolTagTests
    {
        private class Order
        {
            public int? Kind { get; set; }

            /// <summary>
            /// Name is required only when Kind equals 1.
            /// </summary>
            [RequiredIf("Kind", 1)]
            public string Name { get; set; }
        }

        private static string[] InvalidMembers(ExtendedToolTag tag)
        {
            tag.Validate();
            return tag.GetErrors().SelectMany(e => e.MemberNames).Distinct().OrderBy(m => m).ToArray();
        }

        [Fact]
        public void RequiredFieldsFollowTheTagType()
        {
            // A Tool tag needs its four tool fields and a SafeZone tag only Location, so the
            // required set follows TagType.
            Assert.Equal(new[] { "ToolDescription", "ToolId", "ToolManufacturer", "ToolModel" }, InvalidMembers(new ExtendedToolTag { TagType = TagTypeName.Tool }));
            Assert.Equal(new[] { "Location" }, InvalidMembers(new ExtendedToolTag { TagType = TagTypeName.SafeZone }));

            var zone = new ExtendedToolTag { TagType = TagTypeName.SafeZone, Location = "Gate 4" };
            Assert.Empty(InvalidMembers(zone));
            Assert.False(zone.HasErrors);

            // A condition on a property that is not set is not met, so the field stays optional.
            var results = new List<ValidationResult>();
            var order = new Order();
            // Passing true makes Validator run property attributes such as RequiredIf. results is
            // not cleared between the two calls, but only the return values are checked.
            Assert.True(Validator.TryValidateObject(order, new ValidationContext(order), results, true));
            order.Kind = 1;
            Assert.False(Validator.TryValidateObject(order, new ValidationContext(order), results, true));
        }

        [Fact]
        public void LengthsTextAndRangesAreChecked()
        {
            var tag = new ExtendedToolTag
            {
                ToolId = "T-0123456789ABCDEF",
                ToolDescription = "Drill!",
                ToolManufacturer = "Kestrel Tools",
                ToolModel = "KD-18",
                Dose = 250,
                VibrationCorrectionFactor = 12,
            };

            // HasErrors is already true before Validate runs, so setting the properties validates
            // them.
            Assert.True(tag.HasErrors);
            // The long id, the '!' in the description, Dose 250 and factor 12 fail; manufacturer
            // and model pass.
            Assert.Equal(new[] { "Dose", "ToolDescription", "ToolId", "VibrationCorrectionFactor" }, InvalidMembers(tag));

            tag.ToolId = "T-01";
            tag.ToolDescription = "Drill 18V (SDS)";
            tag.Dose = 200;
            // These pass, so the upper bounds lie at or above Dose 200 and factor 10 and below 250
            // and 12.
            tag.VibrationCorrectionFactor = 10;
            Assert.Empty(InvalidMembers(tag));
        }
    }
}
