/*
 * Copies the password box text into the license view model, because PasswordBox.Password is not a
 * dependency property and cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Pages;

public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        InitializeComponent();
    }

    private void LicenseKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Ignored unless the data context is a LicenseViewModel.
        if (DataContext is LicenseViewModel vm && sender is PasswordBox pb)
            vm.LicenseKey = pb.Password;
    }

}
