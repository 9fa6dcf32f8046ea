/*
 * Starts the WPF application. A static constructor resolves assembly load requests by reusing an
 * already loaded assembly of the same simple name, or else by loading a same-named DLL from the
 * base directory. At startup, a lone telemetry switch opens a page and ends the app without
 * showing any window. Otherwise handlers are added for process-wide, unobserved-task and
 * dispatcher exceptions, and then the main window is shown and given its view model.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using MboxToPDF.Services;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF;

public partial class App : Application
{
    static App()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (s, args) =>
        {
            try
            {
                // Only the simple name is compared, case-insensitively, so version, culture and
                // public key token are ignored and any loaded assembly with that name satisfies
                // the request.
                var name = new AssemblyName(args.Name).Name;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                        return a;
                }
                var path = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
                if (System.IO.File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            catch { }
            // Any exception while resolving is swallowed; returning null lets the runtime report
            // the original load failure.
            return null;
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // This check runs before base.OnStartup and before any handler is attached, so a telemetry
        // run never creates a window.
        if (HandleTelemetryCommand(e.Args))
            return;

        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
        {
            try
            {
                MessageBox.Show(
                    "A fatal application error occurred. Please reopen the application.\n\n" + ex.ExceptionObject,
                    "SelnoTo MBOX Converter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        };

        TaskScheduler.UnobservedTaskException += (s, ex) =>
        {
            // Marking the exception observed keeps a faulted, unawaited task from being escalated
            // by the runtime.
            ex.SetObserved();
        };

        DispatcherUnhandledException += (s, ex) =>
        {
            try
            {
                AppDialog.ShowError("An unexpected error occurred:\n\n" + ex.Exception?.Message, "Error");
                // Setting Handled keeps the dispatcher running after the error dialog; if showing
                // the dialog throws, Handled stays false and the exception continues to the
                // process-wide handler.
                ex.Handled = true;
            }
            catch
            {
                ex.Handled = false;
            }
        };

        // The window is shown before its view model is built: the view model may ask to resume a
        // batch through a dialog owned by the main window, and WPF refuses an owner never shown.
        var window = new MainWindow();
        window.Show();
        window.DataContext = new MboxToPDF.ViewModels.MainViewModel();
    }

    private bool HandleTelemetryCommand(string[] args)
    {
        // Exactly one argument is required: "--telemetry-install" alone is handled, but the same
        // switch with any other argument falls through to normal startup.
        if (args == null || args.Length != 1)
            return false;

        var install = string.Equals(args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase);
        var uninstall = string.Equals(args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase);
        if (!install && !uninstall)
            return false;

        try
        {
            if (install)
                SelnoToTelemetry.OpenInstallPage();
            else
                SelnoToTelemetry.OpenUninstallPage();
        }
        catch
        {
        }

        // Shutdown runs even if opening the page threw, so the app always exits after a telemetry
        // switch.
        Shutdown();
        return true;
    }
}
