/*
 * Byte-backed codes naming kinds of device, most with a Display name for presentation. The values
 * jump from 8 to 14, so the set is not a contiguous range.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalnovel.WPF.Core
{
    public enum DeviceTypeName : byte
    {
        Unknown = 0,
        [Display(Name = "Comms Module")]
        CommunicationModule = 1,
        [Display(Name = "Ethernet Comms Module")]
        CommunicationsModuleEthernet = 2,
        [Display(Name = "DST 15 Bay")]
        DockingStation15 = 3,
        [Display(Name = "DST 4 Bay")]
        DockingStation4 = 4,
        /// <summary>
        /// Unknown and BaseStation carry no Display attribute.
        /// </summary>
        BaseStation = 5,
        [Display(Name = "Analytics Platform")]
        RAP = 6,
        [Display(Name = "HAVMETER")]
        HavMeter = 7,
        [Display(Name = "HAVWEAR")]
        HavWear = 8,
        [Display(Name = "Gateway")]
        Gateway = 14,
        [Display(Name = "Beacon")]
        Beacon = 15,
        [Display(Name = "Wearable")]
        Wearable = 16,
    }
}
