/*
 * Shows a modal upgrade prompt whose message text can be replaced, with a link and a purchase
 * button that open the buy page in the default browser. Show can be called from any thread and
 * marshals to the UI dispatcher when needed. If the window cannot be shown or a browser cannot be
 * started, the failure is swallowed silently.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MboxToPDF.Views.Dialogs
{
    /// <summary>
    /// Display an upgrade message with a link to the purchase page.
    /// </summary>
    public partial class UpgradeDialog : Window
    {
        private const string BuyUrl = "https://store.example/buy/mbox-to-pdf";

        public UpgradeDialog(string message = null)
        {
            InitializeComponent();
            if (!string.IsNullOrWhiteSpace(message))
                MessageText.Text = message;

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        public static void Show(string message = null)
        {
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            // With no Application there is no dispatcher, so the dialog is attempted on the
            // current thread. On the UI thread it runs inline; otherwise Invoke blocks until the
            // dialog closes.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ShowCore(app, message);
            }
            else
            {
                dispatcher.Invoke(() => ShowCore(app, message));
            }
        }

        private static void ShowCore(Application app, string message)
        {
            try
            {
                var owner = app?.MainWindow;
                var dialog = new UpgradeDialog(message);
                // An owner is set only when the main window exists and is visible, so the dialog
                // is never parented to a hidden window.
                if (owner != null && owner.IsVisible)
                    dialog.Owner = owner;
                dialog.ShowDialog();
            }
            catch
            {
                // UI not available
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the hyperlink's own target rather than BuyUrl; setting Handled stops any
            // further navigation handling.
            OpenBrowser(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void LinkBorder_Click(object sender, MouseButtonEventArgs e)
        {
            OpenBrowser(BuyUrl);
        }

        private void Purchase_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowser(BuyUrl);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static void OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of trying to run it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // no browser available
            }
        }
    }
}
