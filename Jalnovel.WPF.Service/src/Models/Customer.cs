/*
 * A customer as the Web API returns it, by id and name.
 */
namespace Jalnovel.WPF.Service.Models
{
    public class Customer
    {
        public int CustomerId { get; set; }

        public string Name { get; set; }
    }
}
