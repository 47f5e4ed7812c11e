/*
 * Keeps an editable form in step with whatever tag sits on the reader exposed by
 * ITagReaderContext, and writes the edited values back to it. A CardChanged event is queued onto
 * the UI thread as UpdateTagStatus, which sets the status light and calls BindTag when a tag first
 * appears or its bytes change. BindTag decodes the reader's bytes into the ExtendedToolTag held in
 * toolTag, and the form properties pass straight through to it. Update validates, serializes and
 * writes that model, then rebinds. Validation results reach the per-field error flags through
 * UpdateValidationDisplay, both from the model's ErrorsChanged event and from ValidateModel.
 */
using Jalnovel.Apps.ToolTagManager.Models;
using Jalnovel.Apps.ToolTagManager.Utils;
using Jalnovel.RFID.Driver;
using Jalnovel.WPF.Core.DesignPattern;
using Jalnovel.WPF.Core.ViewModels;
using Jalnovel.WPF.Resources.Controls;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    internal class UpdateTagViewModel : ViewModelBase, IUpdateTagViewModel
    {
        #region Fields

        /// <summary>
        /// Scratch buffer for the comma-joined byte listing that BindTag builds before publishing
        /// it as TxtData.
        /// </summary>
        private string data = string.Empty;
        private readonly ILogger _logger;
        private readonly IPageManager _pageManager;
        private readonly ITagReaderContext _tagManager;
        /// <summary>
        /// Bytes last bound from a tag whose type decoded as Tool or SafeZone, or null.
        /// UpdateTagStatus compares the reader's current bytes against this to decide whether to
        /// rebind. Because it is null for an unreadable tag, such a tag is not rebound while it
        /// stays on the reader.
        /// </summary>
        private byte[] tagData;
        private Visibility debugVisibility = Visibility.Collapsed;
        private string debugText;
        private Visibility errorVisibility = Visibility.Collapsed;
        private string errorText;
        private Visibility noiseLevelErrorVisibility = Visibility.Collapsed;
        /// <summary>
        /// When true, BindTag skips the "unreadable format" dialog; the dialog for an exception
        /// during decoding is still shown.
        /// </summary>
        private bool suppressWarnings;
        private string tagId;
        private StatusBoxStatusName tagStatus;
        private Visibility toolDescriptionErrorVisibility = Visibility.Collapsed;
        /// <summary>
        /// Unlike the other error flags this is a bool rather than a Visibility, so the view must
        /// convert it.
        /// </summary>
        private bool toolIdErrorVisibility;
        private Visibility toolManufacturerErrorVisibility = Visibility.Collapsed;
        private Visibility toolModelErrorVisibility = Visibility.Collapsed;
        private string txtData;
        private Visibility vibrationLevelErrorVisibility = Visibility.Collapsed;
        private Visibility weightErrorVisibility = Visibility.Collapsed;
        private Visibility vibrationCorrectionFactorErrorVisibility = Visibility.Collapsed;
        private Visibility locationErrorVisibility = Visibility.Collapsed;
        private Visibility minutesValidErrorVisibility = Visibility.Collapsed;
        private Visibility latitudeValidErrorVisibility = Visibility.Collapsed;
        private Visibility longitudeValidErrorVisibility = Visibility.Collapsed;
        /// <summary>
        /// The model being edited; null while no tag is bound. Every tag-backed property below
        /// reads from and writes to it.
        /// </summary>
        private ExtendedToolTag toolTag;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Each dependency is required and throws ArgumentNullException when null. The handler is
        /// attached before the first UpdateTagStatus, so a tag already on the reader is bound
        /// immediately and later changes are tracked.
        /// </summary>
        public UpdateTagViewModel(IPageManager pageManager, ITagReaderContext tagManager, ILogger logger)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._pageManager = pageManager ?? throw new ArgumentNullException(nameof(pageManager));
            this._tagManager = tagManager ?? throw new ArgumentNullException(nameof(tagManager));

            this._tagManager.CardChanged += this.TagManager_TagChanged;
            // Forwards the reader context's text messages to the same logger at Information level.
            this._tagManager.Logger = (s) => { logger.Information(s); };
            this.UpdateTagStatus();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Optional; when a view has set it, UpdateTagStatus mirrors the detected or not-detected
        /// status onto it as well as onto TagStatus.
        /// </summary>
        public StatusBox CardStatusBox { get; set; }

        /// <summary>
        /// Each read returns a fresh two-element array offering the zone choices for a selector.
        /// </summary>
        public IEnumerable<SafeZoneTypeName> ZoneTypes
        {
            get
            {
                return new SafeZoneTypeName[] { SafeZoneTypeName.Open, SafeZoneTypeName.Enclosed };
            }
        }

        /// <summary>
        /// Each read returns a fresh two-element array of the tag types that BindTag accepts as
        /// readable.
        /// </summary>
        public IEnumerable<TagTypeName> TagTypes
        {
            get
            {
                return new TagTypeName[] { TagTypeName.Tool, TagTypeName.SafeZone };
            }
        }

        /// <summary>
        /// The getter falls back to default(DateTime), which is DateTime.MinValue, when no tag is
        /// bound, as the other tag-backed getters fall back to neutral values. The setter writes
        /// straight into toolTag, so it, like the other tag-backed setters, needs a bound tag.
        /// </summary>
        public DateTime CreatedDate
        {
            get
            {
                return this.toolTag?.CreatedDate ?? default;
            }
            set
            {
                this.toolTag.CreatedDate = value;
                this.OnPropertyChanged(nameof(this.CreatedDate));
            }
        }

        public float Dose
        {
            get
            {
                return this.toolTag?.Dose ?? 0;
            }
            set
            {
                this.toolTag.Dose = value;
                this.OnPropertyChanged(nameof(this.Dose));
            }
        }

        /// <summary>
        /// The getter turns both "no tag" and "no stored factor" into 0, so the view never receives
        /// null here. The setter can still store null in the model.
        /// </summary>
        public float? VibrationCorrectionFactor
        {
            get
            {
                if (this.toolTag != null && this.toolTag.VibrationCorrectionFactor.HasValue)
                    return this.toolTag.VibrationCorrectionFactor;
                else
                    return 0.0F;
            }
            set
            {
                this.toolTag.VibrationCorrectionFactor = value;
                this.OnPropertyChanged(nameof(this.VibrationCorrectionFactor));
            }
        }

        public short DoseSource
        {
            get
            {
                return this.toolTag?.DoseSource ?? 0;
            }
            set
            {
                this.toolTag.DoseSource = value;
                this.OnPropertyChanged(nameof(this.DoseSource));
            }
        }

        public DateTime LastServiced
        {
            get
            {
                return this.toolTag?.LastServiced ?? default;
            }
            set
            {
                this.toolTag.LastServiced = value;
                this.OnPropertyChanged(nameof(this.LastServiced));
            }
        }

        public DateTime NextService
        {
            get
            {
                return this.toolTag?.NextService ?? default;
            }
            set
            {
                this.toolTag.NextService = value;
                this.OnPropertyChanged(nameof(this.NextService));
            }
        }

        public int NoiseLevel
        {
            get
            {
                return this.toolTag?.NoiseLevel ?? 0;
            }
            set
            {
                this.toolTag.NoiseLevel = value;
                this.OnPropertyChanged(nameof(this.NoiseLevel));
            }
        }

        public short NoiseSource
        {
            get
            {
                return this.toolTag?.NoiseSource ?? 0;
            }
            set
            {
                this.toolTag.NoiseSource = value;
                this.OnPropertyChanged(nameof(this.NoiseSource));
            }
        }

        public string Owner
        {
            get
            {
                return this.toolTag?.Owner ?? string.Empty;
            }
            set
            {
                this.toolTag.Owner = value;
                this.OnPropertyChanged(nameof(this.Owner));
            }
        }

        public short Sensitivity
        {
            get
            {
                return this.toolTag?.Sensitivity ?? 0;
            }
            set
            {
                this.toolTag.Sensitivity = value;
                this.OnPropertyChanged(nameof(this.Sensitivity));
            }
        }

        public string ServiceTech
        {
            get
            {
                return this.toolTag?.ServiceTech ?? string.Empty;
            }
            set
            {
                this.toolTag.ServiceTech = value;
                this.OnPropertyChanged(nameof(this.ServiceTech));
            }
        }

        public string Sync
        {
            get
            {
                return this.toolTag?.Sync ?? string.Empty;
            }
            set
            {
                this.toolTag.Sync = value;
                this.OnPropertyChanged(nameof(this.Sync));
            }
        }

        public TagTypeName TagType
        {
            get
            {
                // With no tag bound this reports Tool, the first of the TagTypes choices.
                return this.toolTag?.TagType ?? TagTypeName.Tool;
            }
            set
            {
                this.toolTag.TagType = value;
                this.OnPropertyChanged(nameof(this.TagType));
            }
        }

        public SafeZoneTypeName ZoneType
        {
            get
            {
                return this.toolTag?.ZoneType ?? SafeZoneTypeName.Open;
            }
            set
            {
                this.toolTag.ZoneType = value;
                this.OnPropertyChanged(nameof(this.ZoneType));
            }
        }

        public string ToolDescription
        {
            get
            {
                return this.toolTag?.ToolDescription ?? string.Empty;
            }
            set
            {
                this.toolTag.ToolDescription = value;
                this.OnPropertyChanged(nameof(this.ToolDescription));
            }
        }

        public string ToolId
        {
            get
            {
                return this.toolTag?.ToolId ?? string.Empty;
            }
            set
            {
                this.toolTag.ToolId = value;
                this.OnPropertyChanged(nameof(this.ToolId));
            }
        }

        public string ToolManufacturer
        {
            get
            {
                return this.toolTag?.ToolManufacturer ?? string.Empty;
            }
            set
            {
                this.toolTag.ToolManufacturer = value;
                this.OnPropertyChanged(nameof(this.ToolManufacturer));
            }
        }

        public string ToolModel
        {
            get
            {
                return this.toolTag?.ToolModel ?? string.Empty;
            }
            set
            {
                this.toolTag.ToolModel = value;
                this.OnPropertyChanged(nameof(this.ToolModel));
            }
        }

        public int Weight
        {
            get
            {
                return this.toolTag?.Weight ?? 0;
            }
            set
            {
                this.toolTag.Weight = value;
                this.OnPropertyChanged(nameof(this.Weight));
            }
        }

        public string Location
        {
            get
            {
                return this.toolTag?.Location ?? string.Empty;
            }
            set
            {
                this.toolTag.Location = value;
                this.OnPropertyChanged(nameof(this.Location));
            }
        }

        public int MinutesValid
        {
            get
            {
                // With no tag bound this reports 10, unlike the 0 fallback of the other numeric
                // fields.
                return this.toolTag?.MinutesValid ?? 10;
            }
            set
            {
                this.toolTag.MinutesValid = value;
                this.OnPropertyChanged(nameof(this.MinutesValid));
            }
        }

        /// <summary>
        /// Unlike most fields there is no fallback: with no tag bound, or no stored value, this is
        /// null.
        /// </summary>
        public float? Latitude
        {
            get
            {
                return this.toolTag?.Latitude;
            }
            set
            {
                this.toolTag.Latitude = value;
                this.OnPropertyChanged(nameof(this.Latitude));
            }
        }

        public float? Longitude
        {
            get
            {
                return this.toolTag?.Longitude;
            }
            set
            {
                this.toolTag.Longitude = value;
                this.OnPropertyChanged(nameof(this.Longitude));
            }
        }

        public string DebugText
        {
            get
            {
                return this.debugText;
            }
            set
            {
                this.debugText = value;
                this.OnPropertyChanged(nameof(this.DebugText));
            }
        }

        public Visibility DebugVisibility
        {
            get
            {
                return this.debugVisibility;
            }
            set
            {
                this.debugVisibility = value;
                this.OnPropertyChanged(nameof(this.DebugVisibility));
            }
        }

        public string ErrorText
        {
            get
            {
                return this.errorText;
            }
            set
            {
                this.errorText = value;
                this.OnPropertyChanged(nameof(this.ErrorText));
            }
        }

        public Visibility ErrorVisibility
        {
            get
            {
                return this.errorVisibility;
            }
            set
            {
                this.errorVisibility = value;
                this.OnPropertyChanged(nameof(this.ErrorVisibility));
            }
        }

        public Visibility NoiseLevelErrorVisibility
        {
            get
            {
                return this.noiseLevelErrorVisibility;
            }
            set
            {
                this.noiseLevelErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.NoiseLevelErrorVisibility));
            }
        }

        /// <summary>
        /// Set by the view to silence the unreadable-format dialog in BindTag.
        /// </summary>
        public bool SuppressWarnings
        {
            get
            {
                return this.suppressWarnings;
            }
            set
            {
                this.suppressWarnings = value;
                this.OnPropertyChanged(nameof(this.SuppressWarnings));
            }
        }

        /// <summary>
        /// Holds whatever UID the reader context reports after BindTag, which may be null or empty
        /// if none was read.
        /// </summary>
        public string TagId
        {
            get
            {
                return this.tagId;
            }
            set
            {
                this.tagId = value;
                this.OnPropertyChanged(nameof(this.TagId));
            }
        }

        public StatusBoxStatusName TagStatus
        {
            get
            {
                return this.tagStatus;
            }
            set
            {
                this.tagStatus = value;
                this.OnPropertyChanged(nameof(this.TagStatus));
            }
        }

        public Visibility ToolDescriptionErrorVisibility
        {
            get
            {
                return this.toolDescriptionErrorVisibility;
            }
            set
            {
                this.toolDescriptionErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.ToolDescriptionErrorVisibility));
            }
        }

        /// <summary>
        /// True when validation reported an error on the ToolId member.
        /// </summary>
        public bool ToolIdErrorVisibility
        {
            get
            {
                return this.toolIdErrorVisibility;
            }
            set
            {
                this.toolIdErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.ToolIdErrorVisibility));
            }
        }

        public Visibility ToolManufacturerErrorVisibility
        {
            get
            {
                return this.toolManufacturerErrorVisibility;
            }
            set
            {
                this.toolManufacturerErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.ToolManufacturerErrorVisibility));
            }
        }

        public Visibility ToolModelErrorVisibility
        {
            get
            {
                return this.toolModelErrorVisibility;
            }
            set
            {
                this.toolModelErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.ToolModelErrorVisibility));
            }
        }

        public string TxtData
        {
            get
            {
                return this.txtData;
            }
            set
            {
                this.txtData = value;
                this.OnPropertyChanged(nameof(this.TxtData));
            }
        }

        public Visibility VibrationLevelErrorVisibility
        {
            get
            {
                return this.vibrationLevelErrorVisibility;
            }
            set
            {
                this.vibrationLevelErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.VibrationLevelErrorVisibility));
            }
        }

        public Visibility WeightErrorVisibility
        {
            get
            {
                return this.weightErrorVisibility;
            }
            set
            {
                this.weightErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.WeightErrorVisibility));
            }
        }

        public Visibility VibrationCorrectionFactorErrorVisibility
        {
            get
            {
                return this.vibrationCorrectionFactorErrorVisibility;
            }
            set
            {
                this.vibrationCorrectionFactorErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.VibrationCorrectionFactorErrorVisibility));
            }
        }

        public Visibility LocationErrorVisibility
        {
            get
            {
                return this.locationErrorVisibility;
            }
            set
            {
                this.locationErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.LocationErrorVisibility));
            }
        }

        public Visibility MinutesValidErrorVisibility
        {
            get
            {
                return this.minutesValidErrorVisibility;
            }
            set
            {
                this.minutesValidErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.MinutesValidErrorVisibility));
            }
        }

        public Visibility LatitudeValidErrorVisibility
        {
            get
            {
                return this.latitudeValidErrorVisibility;
            }
            set
            {
                this.latitudeValidErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.LatitudeValidErrorVisibility));
            }
        }

        public Visibility LongitudeValidErrorVisibility
        {
            get
            {
                return this.longitudeValidErrorVisibility;
            }
            set
            {
                this.longitudeValidErrorVisibility = value;
                this.OnPropertyChanged(nameof(this.LongitudeValidErrorVisibility));
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// These are expression-bodied, so every read of a command property creates a new
        /// DelegateCommand instance.
        /// </summary>
        public ICommand CancelCommand => new DelegateCommand(this.Cancel);
        public ICommand CopyTagCommand => new DelegateCommand(this.CopyTag);
        public ICommand LostFocusCommand => new DelegateCommand(this.LostFocus);
        public ICommand UpdateCommand => new DelegateCommand(this.Update);

        #endregion Commands

        #region Methods

        /// <summary>
        /// Rebuilds the form from the reader context. The model is populated from the raw bytes,
        /// the raw bytes are published as TxtData, and the UID is published as TagId. It then
        /// raises a general property refresh, because PopulateTag changes the model's fields
        /// without any per-property notification from this class.
        /// </summary>
        public void BindTag()
        {
            // A model is created only when none exists and a tag is present. An existing model is
            // reused and overwritten by PopulateTag.
            if (this.toolTag == null && _tagManager.TagDetected)
            {
                this.InitialiseToolTag();
            }

            if (_tagManager.TagData != null)
            {
                try
                {
                    TagConvertor.PopulateTag(this.toolTag, _tagManager.TagData);
                    // Only a decoded type of Tool or SafeZone counts as a readable tag. Anything
                    // else is treated as blank or foreign data, so the user gets an empty model
                    // that can be programmed over.
                    if (this.toolTag.TagType == TagTypeName.Tool ||this.toolTag.TagType ==  TagTypeName.SafeZone)
                    {
                        // The bytes are remembered only for readable tags, so UpdateTagStatus can
                        // detect a later change in content.
                        this.tagData = _tagManager.TagData;
                        // Validating straight away raises ErrorsChanged, so the field error flags
                        // reflect the tag as it was read.
                        this.toolTag.Validate();
                    }
                    else
                    {
                        // Replaces the partly populated model with an empty one, so none of the
                        // undecodable values reach the form.
                        this.InitialiseToolTag();
                        this.tagData = null;

                        if (!this.SuppressWarnings)
                        {
                            var msg = new MessageWindow("ERROR", "Tag format is unreadable", "The tool tag is either blank or contains data in an incorrect format. It can however be programmed/reprogrammed. Click OK to proceed.", MessageType.Error);
                            msg.Show();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from decoding or validation ends up here. It is logged in full
                    // while the user sees only a generic dialog, and tagData keeps whatever value
                    // it had at that point.
                    this._logger.Error("An exception has occurred: " + ex.ToString());
                    var msg = new MessageWindow("ERROR", "Error reading the tag", String.Empty, MessageType.Error);
                    msg.Show();
                }
            }

            // Rebuilt from empty on every bind. For example, bytes {1, 255, 16} give "1,255,16,"
            // with a trailing comma, and no data gives an empty string.
            this.data = string.Empty;

            if (_tagManager.TagData != null)
            {
                foreach (var item in _tagManager.TagData)
                {
                    this.data = this.data + item.ToString() + ",";
                }
            }

            this.TxtData = this.data;

            // A UID read is requested only when the context does not already hold one, so
            // rebinding the same tag does not re-read it.
            if (string.IsNullOrEmpty(_tagManager.TagUID))
            {
                _tagManager.ReadUID();
            }

            this.TagId = _tagManager.TagUID;

            // Refreshes every binding at once, covering the tag-backed properties whose backing
            // model changed underneath them.
            this.AllPropertiesChanged();
        }

        private void Cancel()
        {
            // Navigates away without writing; any edits remain only in the unsaved model.
            this._pageManager.ShowWelcomePage();
        }

        private void CopyTag()
        {
            // Clipboard.SetText throws on a null string, and TagId is null until a UID has been
            // read, so there is nothing to copy before that.
            if (TagId != null)
            {
                Clipboard.SetText(TagId);
            }
        }

        private void InitialiseToolTag()
        {
            // Each new model gets the ErrorsChanged handler, so its validation results drive the
            // field error flags.
            this.toolTag = new ExtendedToolTag();
            this.toolTag.ErrorsChanged += this.ToolTag_ErrorsChanged;
        }

        private void LostFocus()
        {
            // Revalidates whenever a field loses focus, so error flags update before the user
            // presses Update.
            this.ValidateModel();
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only into DEBUG
        /// builds. It forces a fresh UID read, unlike BindTag, which reads only when no UID is
        /// held.
        /// </summary>
        [Conditional("DEBUG")]
        private void ShowDebug()
        {
            this.DebugVisibility = Visibility.Visible;
            _tagManager.ReadUID();
            this.DebugText = _tagManager.TagUID;
            this.DebugText += "\n\nSliX: " + TagIsSlix().ToString();
        }

        /// <summary>
        /// Reads the first 16 hex characters of the UID as 8 bytes and returns bit 36 of them. UIDs
        /// that are missing or shorter than 16 characters give false, and a non-hex character makes
        /// Convert.ToByte throw.
        /// </summary>
        private bool TagIsSlix()
        {
            if (string.IsNullOrEmpty(_tagManager.TagUID) || _tagManager.TagUID.Length < 16)
            {
                return false;
            }
            //bit index 36
            var hexString = _tagManager.TagUID.Substring(0, 16);
            var resultArray = new byte[8];

            var y = 0;
            // y walks the string two characters per byte. For example, "0123456789ABCDEF" yields
            // the bytes 01 23 45 67 89 AB CD EF.
            for (int x = 0; x < 8; x++)
            {
                var hexByte = hexString.Substring(y, 2);
                resultArray[x] = Convert.ToByte(hexByte, 16);
                y += 2;
            }

            // BitArray numbers bits from the least significant bit of byte 0 upwards. Index 36 is
            // therefore bit 4 of byte 4: in the example, 0x89 is 10001001, whose bit 4 is 0, so
            // the result is false.
            BitArray uidBits = new BitArray(resultArray);
            return uidBits[36];
        }

        private void TagManager_TagChanged(object sender, EventArgs e)
        {
            // UpdateTagStatus touches bound properties and can open windows, so it is queued on
            // the application dispatcher. BeginInvoke returns without waiting for it to run.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new TagChangedDelegate(this.UpdateTagStatus));
        }

        private void ToolTag_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Reduces each validation result to the member names it concerns, which is all that
            // UpdateValidationDisplay matches on.
            var errors = this.toolTag.GetErrors().Select(err => err.MemberNames).ToList();
            this.UpdateValidationDisplay(errors);
        }

        /// <summary>
        /// A write happens only with a tag present and a model free of errors after a fresh
        /// validation. Otherwise the errors are listed in ErrorText, or a "no tag" dialog is shown.
        /// </summary>
        private void Update()
        {
            if (this._tagManager.TagDetected)
            {
                this.ValidateModel();

                if (!this.toolTag.HasErrors)
                {
                    this.ErrorVisibility = Visibility.Collapsed;
                    // Stamped with local time directly on the model just before serializing, so
                    // the written bytes carry the moment of writing. The successful path rebinds
                    // afterwards, which refreshes the displayed value.
                    this.toolTag.CreatedDate = DateTime.Now;
                    var newTagData = TagConvertor.ToByteArray(this.toolTag);
                    var result = this._tagManager.WriteTag(newTagData);
                    if (result.IsSuccess)
                    {
                        var msg = new MessageWindow("Success", "The Tool Tag has been updated", "", MessageType.Information);
                        msg.Show();
                        // Rebinds from the reader context's current data, so the form and tagData
                        // match what the context now reports.
                        this.BindTag();
                    }
                    else
                    {
                        // The writer's status code is shown verbatim so the failure can be told
                        // apart.
                        var msg = new MessageWindow("Error", "There was a problem updating the Tool Tag", "Error code: " + result.StatusCode, MessageType.Error);
                        msg.Show();
                    }
                }
                else
                {
                    // Messages are joined one per line, with a trailing line break.
                    this.ErrorText = string.Join("\r\n", this.toolTag.GetErrors().Select(t => t.ErrorMessage)) + "\r\n";
                    this.ErrorVisibility = Visibility.Visible;
                }
            }
            else
            {
                var msg = new MessageWindow("ERROR", "No Tool Tag Detected", "Please ensure the reader is connected and a Tag is placed on the reader", MessageType.Error);
                msg.Show();
            }
        }

        /// <summary>
        /// Runs on the UI thread for each card change and once from the constructor. It sets both
        /// status indicators, then binds, rebinds or clears the model depending on presence and
        /// content. It finishes by revalidating.
        /// </summary>
        private void UpdateTagStatus()
        {
            // Positive means a tag is detected; Negative means no tag.
            this.TagStatus = _tagManager.TagDetected ? StatusBoxStatusName.Positive : StatusBoxStatusName.Negative;
            if (CardStatusBox != null)
            {
                CardStatusBox.Status = _tagManager.TagDetected ? StatusBoxStatusName.Positive : StatusBoxStatusName.Negative;
            }

            if (this._tagManager.TagDetected)
            {
                // First sighting: nothing is bound yet, so the tag is decoded.
                if (this.toolTag == null && this.tagData == null)
                {
                    this.BindTag();
                }
                else
                {
                    // A model is already bound. It is rebound only if a readable tag's bytes
                    // differ element by element from those last bound, for example when a
                    // different tool tag replaces the first. A model left blank after an
                    // unreadable tag has null tagData and is kept as is.
                    if (this.tagData != null
                        && this._tagManager.TagData != null
                        && !this._tagManager.TagData.SequenceEqual(this.tagData))
                    {
                        this.BindTag();
                    }
                }
            }
            else
            {
                if (this.toolTag != null)
                {
                    // Both the model and the remembered bytes are dropped, so the next tag placed
                    // on the reader takes the first-sighting path.
                    this.toolTag = null;
                    this.tagData = null;
                    // The form then shows the neutral values instead of the removed tag's.
                    this.AllPropertiesChanged();
                }
            }

            // Runs in every branch. With no model bound it receives an empty list, which hides
            // every field error marker.
            this.ValidateModel();
        }

        /// <summary>
        /// Each flag is true or Visible when any validation result names the matching member.
        /// Contains compares whole member names, so "Latitude" does not match a longer name. A null
        /// list counts as empty and clears every flag.
        /// </summary>
        private void UpdateValidationDisplay(List<IEnumerable<string>> errors)
        {
            if (errors == null)
            {
                errors = new List<IEnumerable<string>>();
            }

            this.ToolIdErrorVisibility = errors.Any(err => err.Contains("ToolId"));
            this.ToolManufacturerErrorVisibility = errors.Any(err => err.Contains("ToolManufacturer")) ? Visibility.Visible : Visibility.Collapsed;
            this.ToolDescriptionErrorVisibility = errors.Any(err => err.Contains("ToolDescription")) ? Visibility.Visible : Visibility.Collapsed;
            this.ToolModelErrorVisibility = errors.Any(err => err.Contains("ToolModel")) ? Visibility.Visible : Visibility.Collapsed;
            // The vibration-level marker follows errors reported on the Dose member.
            this.VibrationLevelErrorVisibility = errors.Any(err => err.Contains("Dose")) ? Visibility.Visible : Visibility.Collapsed;
            this.NoiseLevelErrorVisibility = errors.Any(err => err.Contains("NoiseLevel")) ? Visibility.Visible : Visibility.Collapsed;
            this.WeightErrorVisibility = errors.Any(err => err.Contains("Weight")) ? Visibility.Visible : Visibility.Collapsed;
            this.VibrationCorrectionFactorErrorVisibility = errors.Any(err => err.Contains("VibrationCorrectionFactor")) ? Visibility.Visible : Visibility.Collapsed;
            this.LocationErrorVisibility = errors.Any(err => err.Contains("Location")) ? Visibility.Visible : Visibility.Collapsed;
            this.MinutesValidErrorVisibility = errors.Any(err => err.Contains("MinutesValid")) ? Visibility.Visible : Visibility.Collapsed;
            this.LatitudeValidErrorVisibility = errors.Any(err => err.Contains("Latitude")) ? Visibility.Visible : Visibility.Collapsed;
            this.LongitudeValidErrorVisibility = errors.Any(err => err.Contains("Longitude")) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Validates the bound model, if any, and pushes the resulting member names to the error
        /// flags. It also runs for LostFocus and UpdateTagStatus, not only when ErrorsChanged
        /// fires.
        /// </summary>
        private void ValidateModel()
        {
            var errors = new List<IEnumerable<string>>();
            if (this.toolTag != null)
            {
                this.toolTag.Validate();
                errors = this.toolTag.GetErrors().Select(err => err.MemberNames).ToList();
            }

            this.UpdateValidationDisplay(errors);
        }

        #endregion Methods

        /// <summary>
        /// A parameterless delegate type used to hand UpdateTagStatus to Dispatcher.BeginInvoke,
        /// which takes a Delegate rather than a method group.
        /// </summary>
        private delegate void TagChangedDelegate();
    }
}
