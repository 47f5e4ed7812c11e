namespace Jalnovel.Apps.ToolTagManager.Models
{
    /// <summary>
    /// Stored as a single byte, so values must stay within 0 to 255.
    /// </summary>
    public enum SafeZoneTypeName : byte
    {
        /// <summary>
        /// Open safe zone - No tags in this zone will be disabled regardless of the Tag status of the tag.
        /// </summary>
        Open = 0x01,

        /// <summary>
        /// Enclosed safe zone - All tags in this zone will be disabled
        /// </summary>
        Enclosed = 0x02,
    }
}
