/*
 * The contract for the tag update view: tag and tool fields for binding, error and debug
 * visibility flags, and commands for cancel, copy, update and lost focus. Each field that can fail
 * validation has its own error visibility property, with ErrorText and ErrorVisibility as general
 * ones.
 */
using Jalnovel.Apps.ToolTagManager.Models;

using Jalnovel.WPF.Resources.Controls;

using System;
using System.Windows;
using System.Windows.Input;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    /// <summary>
    /// <para>Interface Name: IUpdateTagViewModel</para>
    /// <para>This interface defines members available to the UpdateTagView.</para>
    /// </summary>
    public interface IUpdateTagViewModel
    {
        /// <summary>
        /// DebugVisibility and DebugText show diagnostic text separately from the validation error
        /// flags.
        /// </summary>
        Visibility DebugVisibility { get; set; }

        Visibility ErrorVisibility { get; set; }

        Visibility NoiseLevelErrorVisibility { get; set; }

        Visibility ToolDescriptionErrorVisibility { get; set; }

        Visibility ToolManufacturerErrorVisibility { get; set; }

        Visibility ToolModelErrorVisibility { get; set; }

        Visibility VibrationLevelErrorVisibility { get; set; }

        Visibility WeightErrorVisibility { get; set; }

        /// <summary>
        /// Uses StatusBoxStatusName from the shared resource controls, the same type the welcome
        /// and write views use for tag status.
        /// </summary>
        StatusBoxStatusName TagStatus { get; set; }

        /// <summary>
        /// TagTypeName distinguishes tool tags (0x04) from safe zone tags (0x05).
        /// </summary>
        TagTypeName TagType { get; set; }

        DateTime CreatedDate { get; set; }

        DateTime LastServiced { get; set; }

        DateTime NextService { get; set; }

        string DebugText { get; set; }

        string ErrorText { get; set; }

        string Owner { get; set; }

        string ServiceTech { get; set; }

        string Sync { get; set; }

        string TagId { get; set; }

        string ToolDescription { get; set; }

        string ToolId { get; set; }

        string ToolManufacturer { get; set; }

        string ToolModel { get; set; }

        string TxtData { get; set; }

        bool SuppressWarnings { get; set; }

        /// <summary>
        /// Unlike the other error flags, which are Visibility values, this one is a bool.
        /// </summary>
        bool ToolIdErrorVisibility { get; set; }

        float Dose { get; set; }

        /// <summary>
        /// Nullable, so a tool can have no correction factor, unlike Dose, which is a plain float.
        /// </summary>
        float? VibrationCorrectionFactor { get; set; }

        int NoiseLevel { get; set; }

        int Weight { get; set; }

        short DoseSource { get; set; }

        short NoiseSource { get; set; }

        short Sensitivity { get; set; }

        ICommand CancelCommand { get; }

        ICommand CopyTagCommand { get; }

        ICommand LostFocusCommand { get; }

        ICommand UpdateCommand { get; }

        /// <summary>
        /// Fills the bound properties from a tag; which tag it uses depends on the implementation.
        /// </summary>
        void BindTag();
    }
}
