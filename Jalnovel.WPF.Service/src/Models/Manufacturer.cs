namespace Jalnovel.WPF.Service.Models
{
    /// <summary>
    /// A tool manufacturer, as the Web API lists it; the program keeps the list without reading
    /// its members.
    /// </summary>
    public class Manufacturer
    {
    }
}
