/*
 * Passes clicks on theme cards and accent swatches to the settings view model. Each clicked
 * element's string Tag supplies the value assigned to SelectedBaseTheme or SelectedAccent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    private void ThemeCard_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on an element without a string Tag, or on a page whose data context is not a
        // SettingsViewModel, does nothing.
        if (sender is FrameworkElement el && el.Tag is string theme)
        {
            if (DataContext is SettingsViewModel vm)
                vm.SelectedBaseTheme = theme;
        }
    }

    /// <summary>
    /// Works the same way as the theme cards, but sets the accent instead of the base theme.
    /// </summary>
    private void AccentSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el && el.Tag is string accent)
        {
            if (DataContext is SettingsViewModel vm)
                vm.SelectedAccent = accent;
        }
    }
}
