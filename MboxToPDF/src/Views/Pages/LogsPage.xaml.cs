/*
 * Opens the PDF for a log entry with the operating system's associated program, using the file
 * path that the clicked button carries in its Tag.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MboxToPDF.Views.Pages;

public partial class LogsPage : UserControl
{
    public LogsPage()
    {
        InitializeComponent();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens if the file no longer exists. UseShellExecute makes the shell open the
        // document rather than trying to run it as a program.
        if (sender is Button btn && btn.Tag is string path && System.IO.File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
