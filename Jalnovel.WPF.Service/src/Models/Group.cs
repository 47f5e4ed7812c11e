namespace Jalnovel.WPF.Service.Models
{
    /// <summary>
    /// A group of tools, named by the tools' GroupName.
    /// </summary>
    public class Group
    {
        public string Name { get; set; }
    }
}
