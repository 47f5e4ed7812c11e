/*
 * A reseller as the Web API returns it, by id and name.
 */
namespace Jalnovel.WPF.Service.Models
{
    public class Reseller
    {
        public int ResellerId { get; set; }

        public string Name { get; set; }
    }
}
