using System.Windows;
using System.Windows.Controls;

namespace MboxToPDF.Views.Controls
{
    /// <summary>
    /// Reusable output format selector control.
    /// </summary>
    public partial class OutputOptionsControl : UserControl
    {
        /// <summary>
        /// Holds no code-behind logic beyond loading its XAML.
        /// </summary>
        public OutputOptionsControl()
        {
            this.InitializeComponent();
        }
    }
}
