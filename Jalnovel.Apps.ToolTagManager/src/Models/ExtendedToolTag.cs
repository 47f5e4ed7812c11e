/*
 * Holds the editable contents of one tag as a bindable model. It has tool fields (id, dose,
 * descriptions, service dates, noise, weight) and safe-zone fields (location, zone type, minutes
 * valid, coordinates), and TagType selects which group applies. TagConvertor reads these
 * properties to build the tag's bytes, and PopulateTag sets them back from bytes. Each setter
 * stores the value and raises a change notice; several also call ValidateProperty first, and
 * RequiredIf makes a field required only for the matching TagType. The second constructor fills
 * the tool fields from an API Tool record.
 */
using Jalnovel.WPF.Core.Validation;
using Jalnovel.WPF.Service.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalnovel.Apps.ToolTagManager.Models
{
    public class ExtendedToolTag : BindableBase
    {
        /// <summary>
        /// TagType's setter raises no change notice and runs no validation, so switching type does
        /// not re-check the fields whose RequiredIf depends on it.
        /// </summary>
        private TagTypeName tagType = TagTypeName.Tool;
        private string toolId;
        private float dose;
        private float? vibrationCorrectionFactor;
        private short doseSource;
        /// <summary>
        /// Defaults to the moment the model is constructed, so a fresh tag carries its creation
        /// time without any input.
        /// </summary>
        private DateTime createdDate = DateTime.Now;
        private string toolDescription;
        private string toolManufacturer;
        private string toolModel;
        private string owner;
        private string serviceTech;
        /// <summary>
        /// Both service dates default to 1 January 2000, the base date of the tag's date encoding,
        /// so an untouched date packs to the value 0.
        /// </summary>
        private DateTime lastServiced = new DateTime(2000, 1, 1);
        private DateTime nextService = new DateTime(2000, 1, 1);
        private int noiseLevel;
        private short noiseSource;
        private short sensitivity;
        private int weight;
        private bool isEnabled = true;
        private string content = "Write";
        private string location;
        private SafeZoneTypeName zoneType = SafeZoneTypeName.Open;
        private int minutesValid;
        private float? latitude;
        private float? longitude;

        public ExtendedToolTag()
        {
        }

        /// <summary>
        /// Maps an API tool onto the tool fields through the setters, so the validated fields are
        /// checked as they are assigned; a null SoundPressure or Weight becomes 0.
        /// </summary>
        public ExtendedToolTag(Tool apiModel)
        {
            TagType = TagTypeName.Tool;

            ToolId = apiModel.CustomerToolId;
            // The API's vibration level becomes the dose, which the Dose setter then checks
            // against its 0 to 200 range.
            Dose = (float)apiModel.VibrationLevel;
            VibrationCorrectionFactor = (float?)apiModel.VibrationCorrectionFactor;
            ToolDescription = apiModel.Name;
            ToolManufacturer = apiModel.Manufacturer;
            ToolModel = apiModel.Model;
            NoiseLevel = apiModel.SoundPressure != null ? (int)apiModel.SoundPressure.Value : 0;
            Weight = !apiModel.Weight.HasValue ? 0 : apiModel.Weight.Value;
        }

        /// <summary>
        /// PopulateTag fills this from the tag's first three bytes; as an auto-property it skips
        /// ValidateProperty, so MaxLength is not checked on assignment.
        /// </summary>
        [MaxLength(3)]
        public string Sync { get; set; }

        public TagTypeName TagType
        {
            get => tagType;
            set => tagType = value;
        }

        [RequiredIf("TagType", TagTypeName.Tool)]
        [MaxLength(16)]
        public string ToolId
        {
            get => toolId;
            set
            {
                toolId = value;
                ValidateProperty("ToolId", value);
                RaisePropertyChanged("ToolId");
            }
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public string Content
        {
            get => content;
            set
            {
                content = value;
                RaisePropertyChanged("Content");
            }
        }
        [RequiredIf("TagType", TagTypeName.Tool)]
        [Range(0f, 200f)]
        public float Dose
        {
            // The field keeps full precision, but readers get one decimal, e.g. 2.46 reads as 2.5;
            // ToByteArray encodes this rounded value.
            get => (float)Math.Round(dose, 1);
            set
            {
                dose = value;
                ValidateProperty("Dose", value);
                RaisePropertyChanged("Dose");
            }
        }

        [Range(0f, 10f)]
        public float? VibrationCorrectionFactor
        {
            // A null factor reads as 0, and other values are rounded to two decimals, e.g. 1.234
            // reads as 1.23; any read value below 0.1 is written to the tag as zero bytes.
            get => vibrationCorrectionFactor == null
                ? (float?)0
                : (float?)Math.Round(vibrationCorrectionFactor.Value, 2);
            set
            {
                vibrationCorrectionFactor = value;
                ValidateProperty("VibrationCorrectionFactor", value);
                RaisePropertyChanged("VibrationCorrectionFactor");
            }
        }

        public short DoseSource
        {
            get => doseSource;
            set
            {
                doseSource = value;
                RaisePropertyChanged("DoseSource");
            }
        }

        [Required]
        [DisplayFormat(DataFormatString = "{0:g}", ApplyFormatInEditMode = true)]
        public DateTime CreatedDate
        {
            get => createdDate;
            set
            {
                createdDate = value;
                RaisePropertyChanged("CreatedDate");
            }
        }

        /// <summary>
        /// Sixteen characters is what an 11-byte packed text field holds, and every character the
        /// pattern allows appears in the packing table; lowercase letters pass because packing
        /// uppercases them.
        /// </summary>
        [RequiredIf("TagType", TagTypeName.Tool)]
        [MaxLength(16)]
        [RegularExpression("^[ 0-9a-zA-Z#&():.\\/-]*$", ErrorMessage = "Only alphanumeric characters and simple punctuation marks are allowed")]
        public string ToolDescription
        {
            get => toolDescription;
            set
            {
                toolDescription = value;
                ValidateProperty("ToolDescription", value);
                RaisePropertyChanged("ToolDescription");
            }
        }

        [RequiredIf("TagType", TagTypeName.Tool)]
        [MaxLength(16)]
        [RegularExpression("^[ 0-9a-zA-Z#&():.\\/-]*$", ErrorMessage = "Only alphanumeric characters and simple punctuation marks are allowed")]
        public string ToolManufacturer
        {
            get => toolManufacturer;
            set
            {
                toolManufacturer = value;
                ValidateProperty("ToolManufacturer", value);
                RaisePropertyChanged("ToolManufacturer");
            }
        }

        [RequiredIf("TagType", TagTypeName.Tool)]
        [MaxLength(16)]
        [RegularExpression("^[ 0-9a-zA-Z#&():.\\/-]*$", ErrorMessage = "Only alphanumeric characters and simple punctuation marks are allowed")]
        public string ToolModel
        {
            get => toolModel;
            set
            {
                toolModel = value;
                ValidateProperty("ToolModel", value);
                RaisePropertyChanged("ToolModel");
            }
        }

        /// <summary>
        /// Owner and ServiceTech carry no character pattern, so characters missing from the packing
        /// table are stored on the tag as spaces.
        /// </summary>
        [MaxLength(16)]
        public string Owner
        {
            get => owner;
            set
            {
                owner = value;
                ValidateProperty("Owner", value);
                RaisePropertyChanged("Owner");
            }
        }

        [MaxLength(16)]
        public string ServiceTech
        {
            get => serviceTech;
            set
            {
                serviceTech = value;
                ValidateProperty("ServiceTech", value);
                RaisePropertyChanged("ServiceTech");
            }
        }

        [DisplayFormat(DataFormatString = "{0:d}")]
        public DateTime LastServiced
        {
            get => lastServiced;
            set
            {
                lastServiced = value;
                RaisePropertyChanged("LastServiced");
            }
        }

        [DisplayFormat(DataFormatString = "{0:d}")]
        public DateTime NextService
        {
            get => nextService;
            set
            {
                nextService = value;
                RaisePropertyChanged("NextService");
            }
        }

        public int NoiseLevel
        {
            get => noiseLevel;
            set
            {
                noiseLevel = value;
                RaisePropertyChanged("NoiseLevel");
            }
        }

        public short NoiseSource
        {
            get => noiseSource;
            set
            {
                noiseSource = value;
                RaisePropertyChanged("NoiseSource");
            }
        }

        public short Sensitivity
        {
            get => sensitivity;
            set
            {
                sensitivity = value;
                RaisePropertyChanged("Sensitivity");
            }
        }

        public int Weight
        {
            get => weight;
            set
            {
                weight = value;
                RaisePropertyChanged("Weight");
            }
        }

        public byte Reserved => 0x00;

        /// <summary>
        /// Location is written into a fixed 32-byte field, and longer text is cut to its first 32
        /// characters.
        /// </summary>
        [RequiredIf("TagType", TagTypeName.SafeZone)]
        [MaxLength(32)]
        public string Location
        {
            get => location;
            set
            {
                location = value;
                RaisePropertyChanged("Location");
            }
        }

        [RequiredIf("TagType", TagTypeName.SafeZone)]
        public SafeZoneTypeName ZoneType
        {
            get => zoneType;
            set
            {
                zoneType = value;
                RaisePropertyChanged("ZoneType");
            }
        }

        /// <summary>
        /// Written as an unsigned 16-bit value, so only 0 to 65535 survives the round trip.
        /// </summary>
        [RequiredIf("TagType", TagTypeName.SafeZone)]
        public int MinutesValid
        {
            get => minutesValid;
            set
            {
                minutesValid = value;
                RaisePropertyChanged("MinutesValid");
            }
        }

        /// <summary>
        /// Only when both Latitude and Longitude are set does ToByteArray raise the geo-location
        /// flag on the zone byte.
        /// </summary>
        public float? Latitude
        {
            get => latitude;
            set
            {
                latitude = value;
                RaisePropertyChanged("Latitude");
            }
        }

        public float? Longitude
        {
            get => longitude;
            set
            {
                longitude = value;
                RaisePropertyChanged("Longitude");
            }
        }
    }
}
