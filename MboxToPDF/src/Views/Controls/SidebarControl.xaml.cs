using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    public partial class SidebarControl : UserControl
    {
        public SidebarControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A click on the file that is already selected changes no selection, so it is fired
        /// again to show that file's emails once more.
        /// </summary>
        private void FolderListBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not SidebarViewModel vm) return;
            for (var d = e.OriginalSource as DependencyObject; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
            {
                // A click on the row's checkbox or remove button is left to that control.
                if (d is ButtonBase) return;
                if (d is ListBoxItem item && item.DataContext is FolderItem folder)
                {
                    if (ReferenceEquals(folder, vm.SelectedFolder))
                        vm.RefireFolder(folder);
                    return;
                }
            }
        }
    }
}
