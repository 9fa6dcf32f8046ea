/*
 * Gates closing of the main window behind one exit confirmation and cancels the view model's
 * running operations. After the window has closed, it disposes the data context and terminates the
 * process.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MboxToPDF.ViewModels;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set once closing is accepted, so a later Closing event skips the confirmation dialog.
    /// </summary>
    private bool _closingCommitted;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        try
        {
            if (!_closingCommitted && !AppDialog.Confirm("Are you sure you want to exit?", "Confirm Exit"))
            {
                e.Cancel = true;
                return;
            }

            _closingCommitted = true;
            if (DataContext is MainViewModel vm)
                vm.CancelAllOperations();
        }
        catch
        {
            // A failure while confirming or cancelling still counts as accepted, so the window is
            // never stuck open by an exception.
            _closingCommitted = true;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            if (DataContext is IDisposable d)
                d.Dispose();
        }
        catch
        {
        }
        finally
        {
            base.OnClosed(e);

            try { Application.Current?.Shutdown(); } catch { }

            // Exit ends the process even if other foreground threads are still running.
            Environment.Exit(0);
        }
    }
}
