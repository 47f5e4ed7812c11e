namespace Jalnovel.Apps.ToolTagManager.Models
{
    /// <summary>
    /// Byte values that identify the kind of record held on a tag; changing them would misread
    /// existing tags.
    /// </summary>
    public enum TagTypeName : byte
    {
        /// <summary>
        /// Tool Tag - The tag contains a tool record including the current tag status
        /// </summary>
        Tool = 0x04,

        /// <summary>
        /// Safe Zone Tag - A Tag that defines a safe zone, where if a tools tag status is not
        /// Normal (healthy) the device fitted with this tag will not allow the tool to operate.
        /// </summary>
        SafeZone = 0x05,
    }
}
