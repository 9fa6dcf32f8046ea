using System.Windows;
using System.Windows.Controls;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    /// <summary>
    /// Top bar for main window: file info and actions (V3).
    /// </summary>
    public partial class TopBarControl : UserControl
    {
        /// <summary>
        /// Only loads its XAML, with nothing else in code-behind.
        /// </summary>
        public TopBarControl()
        {
            this.InitializeComponent();
        }
    }
}
