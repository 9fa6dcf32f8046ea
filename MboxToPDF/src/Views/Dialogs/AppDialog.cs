/*
 * Shows themed modal dialogs owned by the main window, and can be called from any thread. Show
 * builds a ThemedDialog on the UI thread, either directly or through a synchronous dispatcher
 * call, and returns the button the user pressed. The helpers fix the button set and icon for each
 * case, and Confirm turns the result into a bool.
 */
using System.Windows;

namespace MboxToPDF.Views.Dialogs;

public static class AppDialog
{
    public static MessageBoxResult Show(string message,
                                        string title = "MboxToPDF",
                                        MessageBoxButton buttons = MessageBoxButton.OK,
                                        MessageBoxImage icon = MessageBoxImage.Information,
                                        bool redChrome = false)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application or dispatcher, no dialog appears and None is returned, so Confirm
        // yields false.
        if (dispatcher == null)
            return MessageBoxResult.None;

        // On the UI thread the dialog is shown directly; a second Invoke from that thread is not
        // needed.
        if (dispatcher.CheckAccess())
        {
            var dialog = new ThemedDialog(title, message, buttons, icon, redChrome)
            {
                Owner = Application.Current.MainWindow,
            };
            dialog.ShowDialog();
            return dialog.Result;
        }

        // Invoke blocks the calling worker thread until the user closes the dialog, then hands
        // back its result.
        return dispatcher.Invoke(() =>
        {
            var dialog = new ThemedDialog(title, message, buttons, icon, redChrome)
            {
                Owner = Application.Current.MainWindow,
            };
            dialog.ShowDialog();
            return dialog.Result;
        });
    }

    public static void ShowInfo(string message, string title = "Information")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowError(string message, string title = "Error")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void ShowWarning(string message, string title = "Warning")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static bool Confirm(string message, string title = "Confirm")
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
