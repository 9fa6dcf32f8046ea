/*
 * Runs the main window: it holds the child page view models, picks the one that is shown, and
 * routes sidebar events and MBOX loading into the Convert page. Navigation goes through the
 * CurrentPage setter, which raises the page flags and calls ApplyNavigation to swap
 * CurrentPageViewModel. A file is loaded either from the sidebar's add request or by resuming a
 * checkpoint. Both paths parse under _fileLoadCts, put the emails into Convert.EmailList and the
 * sidebar, then call Convert.SetupServices again with the current MBOX path. Startup ends by
 * offering to resume an unfinished checkpointed batch.
 */
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Models;
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace MboxToPDF.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        #region Services

        /// <summary>
        /// One parser instance is handed to Convert through SetupServices and also used here, so
        /// sidebar loads, resumes and Convert's own work share it.
        /// </summary>
        private readonly IMboxParserService _parser = new MboxParserService();
        private readonly IPdfConverterService _pdfService;
        private readonly IEmailExportService _exportService;
        /// <summary>
        /// The checkpoint service is passed to Convert as well. Here it is used only to find an
        /// unfinished batch at startup and to delete one that is declined or can no longer be
        /// resumed.
        /// </summary>
        private readonly IConversionCheckpointService _checkpoint = new ConversionCheckpointService();
        /// <summary>
        /// Path of the MBOX treated as the current source, or null when none is loaded. It is
        /// compared case-insensitively on removal and passed to every Convert.SetupServices call.
        /// </summary>
        private string _currentMboxPath;
        /// <summary>
        /// Makes a second add request that arrives while a multi-file load is still awaiting return
        /// at once. It is cleared in that load's finally block and by ResetWorkspaceToHome.
        /// </summary>
        private bool _isLoadingFile;
        /// <summary>
        /// Token source for the load in progress. Each new load cancels and disposes the previous
        /// one, and the field is null when idle, so CancelAllOperations then has nothing to cancel.
        /// </summary>
        private CancellationTokenSource _fileLoadCts;

        #endregion

        #region Child ViewModels

        public SidebarViewModel Sidebar { get; }
        public ConvertViewModel Convert { get; }
        public LicenseViewModel License { get; }
        public AboutViewModel About { get; }
        public LogsViewModel Logs { get; }
        public SettingsViewModel Settings { get; }

        #endregion

        #region Current Page

        private ViewModelBase _currentPageViewModel;
        /// <summary>
        /// Only ApplyNavigation assigns this, so it always matches _currentPage.
        /// </summary>
        public ViewModelBase CurrentPageViewModel
        {
            get => _currentPageViewModel;
            private set => SetProperty(ref _currentPageViewModel, value);
        }

        private NavigationTarget _currentPage;
        public NavigationTarget CurrentPage
        {
            get => _currentPage;
            // The result of SetProperty is not checked, so assigning the page that is already
            // current still re-raises all five flags and re-runs ApplyNavigation.
            private set
            {
                SetProperty(ref _currentPage, value);
                OnPropertyChanged(nameof(IsConvertPage));
                OnPropertyChanged(nameof(IsLicensePage));
                OnPropertyChanged(nameof(IsAboutPage));
                OnPropertyChanged(nameof(IsLogsPage));
                OnPropertyChanged(nameof(IsSettingsPage));
                ApplyNavigation();
            }
        }

        /// <summary>
        /// Each flag is derived from CurrentPage, so at most one of the five is true at a time.
        /// </summary>
        public bool IsConvertPage => CurrentPage == NavigationTarget.Convert;
        public bool IsLicensePage => CurrentPage == NavigationTarget.License;
        public bool IsAboutPage => CurrentPage == NavigationTarget.About;
        public bool IsLogsPage => CurrentPage == NavigationTarget.Logs;
        public bool IsSettingsPage => CurrentPage == NavigationTarget.Settings;

        #endregion

        #region Commands

        public RelayCommand NavigateToConvertCommand { get; }
        public RelayCommand NavigateToLicenseCommand { get; }
        public RelayCommand NavigateToAboutCommand { get; }
        public RelayCommand NavigateToLogsCommand { get; }
        public RelayCommand OpenSettingsCommand { get; }
        public RelayCommand OpenHelpCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Logs, Settings and License exist before Convert is wired, because SetupServices and
        /// SetLicense receive them. The PDF service's watermark callback reads License.IsActivated
        /// each time it is invoked, not once at construction.
        /// </summary>
        public MainViewModel()
        {
            Sidebar = new SidebarViewModel();
            Logs = new LogsViewModel();
            Settings = new SettingsViewModel();
            License = new LicenseViewModel();

            // Watermark driven by license state
            _pdfService = new MboxToPDF.Services.PdfConverterService(new MboxToPDF.Services.HtmlNormalizerService(), new MboxToPDF.Services.EmailTemplateService(), new MboxToPDF.Services.WatermarkService(() => License.IsActivated));
            // The export service gets its own normalizer and template instances, separate from the
            // ones built into the PDF service.
            _exportService = new EmailExportService(new HtmlNormalizerService(), new EmailTemplateService());
            Convert = new ConvertViewModel();
            About = new AboutViewModel();

            // The path is null because nothing is loaded yet; loads and resets call SetupServices
            // again with a real path.
            Convert.SetupServices(_parser, _pdfService, _exportService, _checkpoint, null, Logs, Sidebar);
            Convert.SetLicense(License);

            // Home is not plain navigation: HandleHomeCommand may reset the whole workspace
            // instead.
            NavigateToConvertCommand = new RelayCommand(HandleHomeCommand);
            NavigateToLicenseCommand = new RelayCommand(() => CurrentPage = NavigationTarget.License);
            NavigateToAboutCommand   = new RelayCommand(() => CurrentPage = NavigationTarget.About);
            NavigateToLogsCommand    = new RelayCommand(() => CurrentPage = NavigationTarget.Logs);
            OpenSettingsCommand      = new RelayCommand(() => CurrentPage = NavigationTarget.Settings);
            // If Process.Start throws, for example when no browser is registered, the same address
            // is shown in an info dialog instead.
            OpenHelpCommand          = new RelayCommand(() =>
            {
                // UseShellExecute = true lets the shell open the address in the default browser
                // instead of trying to run it as an executable.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://help.example/support") { UseShellExecute = true }); }
                catch { Views.Dialogs.AppDialog.ShowInfo("Could not open browser.\n\nHelp: https://help.example/support", "Help"); }
            });

            // Wire Sidebar events
            Sidebar.AddMboxFileRequested += HandleAddMboxFileAsync;
            // The emails from the removed file leave the list first. If that file was the current
            // source, the current source becomes the first folder left in the sidebar, or null
            // when none remain.
            Sidebar.MboxFileRemoveRequested += (filePath) =>
            {
                Convert.EmailList.RemoveEmailsFromSource(filePath);
                // Re-point to the first remaining loaded MBOX (or none).
                if (string.Equals(_currentMboxPath, filePath, StringComparison.OrdinalIgnoreCase))
                    _currentMboxPath = Sidebar.Folders.FirstOrDefault()?.FilePath;
            };
            // Selecting a file makes it the current source for this view model and for Convert,
            // then narrows the list to its emails.
            Sidebar.MboxFileSelected += (filePath) =>
            {
                _currentMboxPath = filePath;
                Convert.SetCurrentMbox(filePath);
                // Show only this MBOX's emails.
                Convert.EmailList.FilterBySource(filePath);
            };
            // The page switches to Convert before the date filter runs, so the filtered list is
            // what the user sees.
            Sidebar.FilterApplied += (from, to) =>
            {
                CurrentPage = NavigationTarget.Convert;
                Convert.EmailList.ApplyDateFilter(from, to);
            };

            // _currentPage has never gone through the setter, so this call gives
            // CurrentPageViewModel its first value. A value that ApplyNavigation's switch does not
            // list maps to Convert.
            ApplyNavigation();

            // Offer to resume an interrupted batch, if one exists.
            CheckForIncompleteCheckpoint();
        }

        /// <summary>
        /// On launch, looks for an unfinished conversion checkpoint and offers to
        /// resume it. A failure here must never break startup, so it is fully
        /// guarded — the worst case is simply not offering a resume.
        /// </summary>
        private void CheckForIncompleteCheckpoint()
        {
            // ResumeCheckpointAsync reports its own errors. This catch only sees exceptions thrown
            // before that method's first await.
            try
            {
                var cp = _checkpoint.FindIncomplete();
                if (cp == null) return;

                // With cp.Succeeded.Count = 40 and cp.TotalEmails = 100, the prompt reads "Done
                // : 40 / 100 emails".
                bool resume = Views.Dialogs.AppDialog.Confirm(
                    "An interrupted batch conversion was found.\n\n" +
                    "File   : " + Path.GetFileName(cp.MboxFilePath) + "\n" +
                    $"Started: {cp.StartedAt:g}\n" +
                    $"Done   : {cp.Succeeded.Count} / {cp.TotalEmails} emails\n\n" +
                    "Would you like to resume it now?",
                    "Resume Previous Batch");

                // Declining deletes the checkpoint by Id. Accepting starts the resume without
                // awaiting it, because this method is synchronous.
                if (!resume)
                    _checkpoint.Delete(cp.Id);
                else
                    ResumeCheckpointAsync(cp);
            }
            catch { /* never block startup on a bad checkpoint file */ }
        }

        /// <summary>
        /// Re-loads the source MBOX and continues a checkpointed batch, skipping
        /// any emails already written before the interruption.
        /// </summary>
        private async void ResumeCheckpointAsync(ConversionCheckpoint cp)
        {
            if (cp == null) return;

            // If the source MBOX is gone, the checkpoint is deleted after the warning. An error
            // while deleting is swallowed so the warning is the only visible outcome.
            if (!File.Exists(cp.MboxFilePath))
            {
                Views.Dialogs.AppDialog.ShowWarning(
                    "Cannot resume: the original MBOX file no longer exists.\n" + cp.MboxFilePath,
                    "File Not Found");
                try { _checkpoint.Delete(cp.Id); } catch { }
                return;
            }

            // The Convert page is brought forward before loading starts, so the loading panel is
            // visible during the reparse.
            CurrentPage = NavigationTarget.Convert;
            Convert.SetLoadingState(true, "Reloading MBOX for resume…");
            // Only a successful parse sets this flag. Any early return, cancellation or error
            // leaves it false, so the conversion phase is skipped.
            bool parsed = false;
            try
            {
                IProgress<ParseProgress> parseProgress = CreateMboxParseProgress();
                // Any load already running is cancelled and its token source replaced, so
                // CancelAllOperations can stop this parse as well.
                _fileLoadCts?.Cancel();
                _fileLoadCts?.Dispose();
                _fileLoadCts = new CancellationTokenSource();
                var result = await _parser.ParseAsync(cp.MboxFilePath, parseProgress, _fileLoadCts.Token);
                if (!result.Success)
                {
                    Views.Dialogs.AppDialog.ShowError("Could not reload MBOX:\n" + result.ErrorMessage, "Error");
                    return;
                }
                if (result.Emails == null || result.Emails.Count == 0)
                {
                    Views.Dialogs.AppDialog.ShowWarning(
                        "No email messages were found in this file.\n\n" +
                        "It may not be a valid MBOX archive, or the file is empty.",
                        "No messages found");
                    return;
                }
                _currentMboxPath = cp.MboxFilePath;
                // Unlike the other SetupServices calls, this one passes null for the sidebar
                // argument.
                Convert.SetupServices(_parser, _pdfService, _exportService, _checkpoint, _currentMboxPath, Logs, null);
                // The resume path calls LoadEmails, while the add-file path calls AppendEmails for
                // each file.
                Convert.EmailList.LoadEmails(result.Emails);
                Sidebar.UpdateFolderCounts(result.FolderCounts);
                parsed = true;
            }
            catch (OperationCanceledException)
            {
                // Cancelling is logged without a dialog, because the user or window close asked
                // for it.
                Logs?.AddInfo("Resume loading cancelled.");
            }
            catch (Exception ex)
            {
                Logs?.AddFailure("Resume previous batch", "The saved batch could not be reopened.");
                Views.Dialogs.AppDialog.ShowError("The interrupted batch could not be resumed.\n\n" + ex.Message, "Error");
            }
            finally
            {
                // Disposing the source and nulling it keeps later loads and CancelAllOperations
                // from using a stale source. The loading panel is hidden on every exit path,
                // including the early returns above.
                _fileLoadCts?.Dispose();
                _fileLoadCts = null;
                Convert.SetLoadingState(false, "");
            }

            // Parse + conversion are wrapped separately so each failure reports
            // its own error only once.
            if (!parsed) return;

            try
            {
                // The checkpoint goes in as the first argument and the second is null. A failure
                // here gets its own log entry and dialog, separate from the parse phase.
                await Convert.ConvertAllEmailsAsync(cp, null);
            }
            catch (Exception ex)
            {
                Logs?.AddFailure("Resume previous batch", "The saved batch could not be continued.");
                Views.Dialogs.AppDialog.ShowError("The resumed conversion stopped unexpectedly.\n\n" + ex.Message, "Error");
            }
        }

        #endregion

        #region File Loading

        /// <summary>
        /// Handles the sidebar's add request. It lets the user pick several files, then parses each
        /// new, supported one in turn under a single shared token. Each success is appended to the
        /// email list and sidebar, and Convert is rewired once at the end.
        /// </summary>
        private async void HandleAddMboxFileAsync()
        {
            if (_isLoadingFile) return;

            // If the stored value is an existing file, the dialog opens in its folder with that
            // file preselected. Otherwise the stored value itself is used as the starting folder.
            string persistedFile = InputPathStore.Load();
            string initialDir = File.Exists(persistedFile) ? Path.GetDirectoryName(persistedFile) : persistedFile;
            var dialog = new OpenFileDialog
            {
                Title = "Select MBOX File",
                Filter = "MBOX Files (*.mbox;*.mbx;*.mbs;*.mail)|*.mbox;*.mbx;*.mbs;*.mail",
                FilterIndex = 1,
                CheckFileExists = true,
                Multiselect = true,
                InitialDirectory = initialDir,
                FileName = File.Exists(persistedFile) ? persistedFile : string.Empty,
                RestoreDirectory = true
            };

            // Cancelling the dialog returns before _isLoadingFile is set, so nothing needs
            // resetting.
            if (dialog.ShowDialog() != true) return;
            // Only the first selected file is stored as the next starting location.
            InputPathStore.SaveFromFile(dialog.FileNames.FirstOrDefault());
            _isLoadingFile = true;
            CurrentPage = NavigationTarget.Convert;
            _fileLoadCts?.Cancel();
            _fileLoadCts?.Dispose();
            _fileLoadCts = new CancellationTokenSource();

            try
            {
                // Distinct with OrdinalIgnoreCase loads "Inbox.mbox" and "inbox.MBOX" from one
                // selection once. ContainsFile then skips files the sidebar already holds.
                foreach (string filePath in dialog.FileNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (Sidebar.ContainsFile(filePath)) continue;

                    // Only clearly-recognized non-mail extensions are intercepted;
                    // every other extension flows through normal parsing.
                    if (IsUnsupportedMboxSelection(filePath, out string unsupportedMessage))
                    {
                        // An unsupported file gets the red-framed dialog and is skipped, and the
                        // remaining selections still load.
                        Views.Dialogs.AppDialog.Show(
                            unsupportedMessage,
                            "Unsupported file",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand,
                            redChrome: true);
                        continue;
                    }

                    // Show the loading panel as soon as a file is picked, before parsing.
                    Logs?.AddInfo("Opening mailbox: " + Path.GetFileName(filePath));
                    Convert.SetLoadingState(true, "Opening " + Path.GetFileName(filePath) + "…");
                    // All files share one token, so a cancel ends the loop with
                    // OperationCanceledException. Files already appended stay loaded.
                    ParseResult result = await _parser.ParseAsync(filePath, CreateMboxParseProgress(), _fileLoadCts.Token);
                    // A failed parse is logged and warned about but not added to the sidebar, and
                    // the loop goes on to the next file.
                    RunOnUiThread(() =>
                    {
                        if (!result.Success)
                        {
                            Logs?.AddFailure(Path.GetFileName(filePath), "The mailbox could not be opened.");
                            Views.Dialogs.AppDialog.ShowWarning(
                                "Could not parse " + Path.GetFileName(filePath) + ":\n\n" + result.ErrorMessage,
                                "Parse Error");
                            return;
                        }

                        Convert.EmailList.AppendEmails(result.Emails);
                        Sidebar.AddMboxFile(filePath, result.Emails.Count);
                        Logs?.AddInfo($"Mailbox ready: {Path.GetFileName(filePath)} · {result.Emails.Count} email(s)");
                    });

                    // The first file loaded becomes the current source only when none is set;
                    // later files, and files that could not be opened, leave it unchanged.
                    if (_currentMboxPath == null && result.Success)
                        _currentMboxPath = filePath;
                }

                // Wire services now that MBOX is loaded
                Convert.SetupServices(_parser, _pdfService, _exportService, _checkpoint, _currentMboxPath, Logs, Sidebar);
            }
            catch (OperationCanceledException)
            {
                // The log call goes through RunOnUiThread, like the other updates in this handler.
                RunOnUiThread(() => Logs?.AddInfo("MBOX loading cancelled."));
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                {
                    Logs?.AddFailure("Mailbox loading", "The mailbox could not be opened.");
                    Views.Dialogs.AppDialog.ShowError("Unexpected error:\n\n" + ex.Message, "Error");
                });
            }
            finally
            {
                // The flag, the token source and the loading panel are reset on every exit:
                // success, cancellation or error.
                _isLoadingFile = false;
                _fileLoadCts?.Dispose();
                _fileLoadCts = null;
                RunOnUiThread(() => Convert.SetLoadingState(false, ""));
            }
        }

        /// <summary>
        /// Cancels pending MBOX loading and active Convert work. Called on
        /// window close so background file-load or batch conversion does not
        /// keep running unobserved. Safe to call multiple times.
        /// </summary>
        public void CancelAllOperations()
        {
            // Each cancel has its own guard, so an error cancelling the file load cannot stop
            // Convert's work from being cancelled. When _fileLoadCts is null, the first call does
            // nothing.
            try { _fileLoadCts?.Cancel(); } catch { }
            try { Convert?.CancelAllOperations(); } catch { }
        }

        #region Home / reset

        /// <summary>
        /// Home button on the convert canvas. On the Convert page with a loaded MBOX
        /// it resets the workspace to its initial "Open MBOX file" state without
        /// exiting the app; otherwise it navigates to the Convert page.
        ///
        /// If a batch is running, Home must not stop or reset it; it only brings
        /// the convert page forward.
        /// </summary>
        private void HandleHomeCommand()
        {
            // While a batch runs, Home only navigates, so the running conversion and its loaded
            // emails stay untouched.
            if (Convert.IsBatchRunning)
            {
                CurrentPage = NavigationTarget.Convert;
                return;
            }

            // Convert page with a loaded MBOX: drop back to full home in one press.
            if (CurrentPage == NavigationTarget.Convert && !string.IsNullOrEmpty(_currentMboxPath))
            {
                ResetWorkspaceToHome();
                return;
            }

            // Normal case: just navigate to Convert page (keeps loaded emails).
            CurrentPage = NavigationTarget.Convert;
        }

        /// <summary>
        /// Clears the loaded MBOX, all sidebar accounts and the email list/queue,
        /// then rebuilds the Convert page's services for an empty workspace and
        /// shows the Convert page.
        /// </summary>
        private void ResetWorkspaceToHome()
        {
            // Never tear down the workspace under a running conversion.
            if (Convert.IsBatchRunning)
                return;

            // The current path is cleared before the sidebar and Convert are reset. The
            // SetupServices call below then gets null, just as it does at construction.
            _currentMboxPath = null;
            _isLoadingFile = false;
            Sidebar.ResetToInitialState();
            Convert.ResetToInitialState();

            // Rebuild services/logger references for an empty workspace.
            Convert.SetupServices(_parser, _pdfService, _exportService, _checkpoint, null, Logs, Sidebar);
            CurrentPage = NavigationTarget.Convert;
        }

        #endregion

        /// <summary>
        /// Only the MBOX family passes through. Any other extension is intercepted
        /// with an actionable message. Extensionless files return false and are
        /// handed to the parser unchanged.
        /// </summary>
        private static bool IsUnsupportedMboxSelection(string filePath, out string message)
        {
            // Examples: "Report.PDF" gives "pdf", and the message reads "PDF documents are not
            // supported." "Inbox" has no extension and returns false. "backup.tar.gz" gives only
            // "gz", which is labelled as a compressed archive.
            message = null;
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            // The leading dot is removed and the text lower-cased, so ".MBOX" and ".mbox" both
            // match the cases below.
            string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) return false; // extensionless archive → normal pipeline

            switch (ext)
            {
                case "mbox": case "mbx": case "mbs": case "mail":
                    return false; // real MBOX-family extension
            }

            string fileName = Path.GetFileName(filePath);
            string kind = DescribeUnsupportedExtension(ext);
            message =
                "You selected:\n\n" + fileName + "\n\n" +
                kind + " are not supported.\n\n" +
                "Choose an MBOX export (*.mbox, *.mbx, *.mbs, *.mail) or an extensionless mail archive (e.g. \"Inbox\", \"All Mail\").";
            return true;
        }

        /// <summary>Human-readable label for a recognized file kind (for the not-supported popup).</summary>
        private static string DescribeUnsupportedExtension(string ext)
        {
            // The extension arrives lower-cased and without its dot. For an unlisted one such as
            // "xyz", the label is "Files with the .xyz extension".
            switch (ext)
            {
                case "zip": return "ZIP archives";
                case "rar": case "tar": case "bz2": case "7z": case "gz": case "xz": return "Compressed archives";
                case "pdf": return "PDF documents";
                case "bmp": case "gif": case "tif": case "jpg": case "png": case "ico": case "jpeg": case "webp": case "tiff": return "Image files";
                case "mp3": case "wav": case "m4a": case "aac": case "flac": return "Audio files";
                case "mkv": case "mov": case "wmv": case "mp4": case "avi": return "Video files";
                case "rtf": case "doc": case "odt": case "docx": return "Word processor documents";
                case "csv": case "xls": case "ods": case "xlsx": return "Spreadsheet files";
                case "odp": case "ppt": case "pptx": return "Presentation files";
                case "msi": case "bat": case "exe": case "dll": case "cmd": return "Program or script files";
                case "htm": case "html": return "HTML pages";
                case "eml": return "Single-message (.eml) files";
                case "msg": return "Outlook (.msg) messages";
                default: return "Files with the ." + ext + " extension";
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// The action runs inline when there is no Application dispatcher or when the caller is
        /// already on the UI thread. Otherwise Dispatcher.Invoke runs it on the UI thread and
        /// blocks the caller until it finishes.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            if (action == null) return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        private IProgress<ParseProgress> CreateMboxParseProgress()
        {
            // Progress<T> posts callbacks to the SynchronizationContext captured when it is
            // created. RunOnUiThread still moves the update onto the UI thread if it arrives
            // anywhere else.
            return new Progress<ParseProgress>(p =>
            {
                RunOnUiThread(() =>
                {
                    // A progress report that arrives after the loading panel is hidden is dropped,
                    // so a late message cannot overwrite the cleared text.
                    if (Convert.IsLoading)
                        Convert.LoadingMessage = p.StatusMessage;
                });
            });
        }

        private void ApplyNavigation()
        {
            // This reads the backing field because it runs from inside the CurrentPage setter and
            // from the constructor.
            switch (_currentPage)
            {
                case NavigationTarget.License:  CurrentPageViewModel = License;  break;
                case NavigationTarget.About:    CurrentPageViewModel = About;    break;
                case NavigationTarget.Logs:     CurrentPageViewModel = Logs;     break;
                case NavigationTarget.Settings: CurrentPageViewModel = Settings; break;
                default:                        CurrentPageViewModel = Convert;  break;
            }
            OnPropertyChanged(nameof(IsLogsPage));
            OnPropertyChanged(nameof(IsSettingsPage));
        }

        #endregion
    }
}
