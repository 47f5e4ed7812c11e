/*
 * The numbering starts at 1, so a default value of 0 names neither member.
 */
namespace Jalnovel.WPF.Core
{
    public enum HavDeviceType
    {
        HAVmeter = 1,
        HAVwear = 2
    }
}
