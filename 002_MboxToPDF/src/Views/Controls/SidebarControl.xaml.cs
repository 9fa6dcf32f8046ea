using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    public partial class SidebarControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the folder handler below does nothing.
        /// </summary>
        public SidebarControl()
        {
            InitializeComponent();
        }

        private void FolderListBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
