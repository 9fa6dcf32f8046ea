using System.Windows.Input;

namespace MboxToPDF.Models
{
    /// <summary>
    /// A numbered jump button; its command takes PageNumber as parameter.
    /// </summary>
    public class PageButtonInfo
    {
        public int      PageNumber { get; set; }
        public bool     IsActive   { get; set; }
        public ICommand Command    { get; set; }
    }
}
