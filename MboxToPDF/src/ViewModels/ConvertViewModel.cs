/*
 * Drives the converter screen. It works out which emails to convert from the checked sidebar
 * folders, the list selection or the previewed email, and asks the user for formats and a mode. It
 * then runs each format in turn over the emails, grouped by source MBOX file. PDF output goes
 * through a single-email, a parallel checkpointed batch, or a merged path; every other format goes
 * to the export service. All paths share one cancellation source, the batch counters and the
 * IsBatchRunning flag, and whichever method finds no run under way owns that state and tears it
 * down. When licence enforcement applies, a static set of converted message indexes caps each MBOX
 * file at ten unique emails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Concurrent;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// Orchestrates the Convert section: coordinates email list, preview, and output settings.
    /// </summary>
    public class ConvertViewModel : ViewModelBase
    {
        /// <summary>
        /// The services stay null until SetupServices supplies them, and the conversion paths
        /// dereference _pdfService and _parser after that point, so SetupServices must run before
        /// any conversion is requested.
        /// </summary>
        private IPdfConverterService? _pdfService;
        private IEmailExportService? _exportService;
        private IMboxParserService? _parser;
        private IConversionCheckpointService? _checkpoint;
        private LogsViewModel? _logs;
        private string? _currentMboxPath;
        /// <summary>
        /// One cancellation source is shared by every conversion step of a run. The first step that
        /// finds it missing or already cancelled creates it, CancelBatchCommand cancels it, and
        /// either the run owner or the finally block of ConvertCurrentEmailAsync disposes it and
        /// sets it to null.
        /// </summary>
        private CancellationTokenSource? _batchCts;
        /// <summary>
        /// This source is replaced on each email selection, so a body load for an earlier selection
        /// is cancelled as soon as the user picks another email or switches files.
        /// </summary>
        private CancellationTokenSource? _previewLoadCts;
        /// <summary>
        /// The last formats picked are handed back to the export dialog as its preselection on the
        /// next run. The stored mode is used for the current run, but the dialog itself is seeded
        /// from OutputSettings.MergeIntoSinglePdf.
        /// </summary>
        private List<ExportFormat> _lastExportFormats = new() { ExportFormat.Pdf };
        private ExportMode _lastExportMode = ExportMode.OnePerEmail;
        /// <summary>
        /// The limit counts distinct MessageIndex values per source-file key, so converting the
        /// same message again does not use up more of the allowance.
        /// </summary>
        private const int FreeConversionLimit = 10;

        // Per-MBOX-file free conversion tracking, keyed by full file path.
        // Static so it persists across navigation away from and back to Converter.
        private static readonly Dictionary<string, HashSet<int>> _freeConversionsByMbox =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is null until SetLicense is called, and IsLicensed then treats the user as
        /// unlicensed whenever enforcement is on.
        /// </summary>
        private LicenseViewModel? _license;

        /// <summary>
        /// Called by the shell so that the licence state can be read at each quota check rather
        /// than captured once.
        /// </summary>
        public void SetLicense(LicenseViewModel license)
        {
            _license = license;
        }

        /// <summary>
        /// True when enforcement is switched off, or when a licence has been set and reports itself
        /// activated. A missing licence counts as not activated.
        /// </summary>
        private bool IsLicensed =>
            !MboxToPDF.Services.LicenseEnforcement.IsEnabled || (_license?.IsActivated ?? false);

        /// <summary>
        /// Returns true if the batch (or single conversion) can proceed under the free
        /// quota — i.e., every affected MBOX file still has at least one conversion
        /// remaining. Returns false (and logs/notifies) if any file is already at the
        /// free limit, so no conversion runs and no email is converted past the cap.
        /// </summary>
        private bool CheckFreeQuota(IEnumerable<EmailItem> emails)
        {
            // Licensed users and builds without enforcement skip quota checks entirely.
            if (!LicenseEnforcement.IsEnabled || IsLicensed)
                return true;

            // Emails are grouped case-insensitively by source path, so the same file reached
            // through paths that differ only in letter case shares one allowance.
            foreach (var group in emails.GroupBy(FreeQuotaSourceKey, StringComparer.OrdinalIgnoreCase))
            {
                // When a file has never been converted, TryGetValue leaves used null, and the file
                // then counts as having zero conversions.
                _freeConversionsByMbox.TryGetValue(group.Key, out var used);
                int usedCount = used?.Count ?? 0;
                // Only distinct indexes not yet recorded count as new. Example: a file has 8
                // recorded indexes, and this group holds indexes 7, 9, 9 and 11, where 7 is
                // already recorded. newCount is 2 (9 and 11), and 8 + 2 = 10 passes. One more new
                // index would give 11 and block the run.
                int newCount = group.Select(e => e.MessageIndex)
                                    .Distinct()
                                    .Count(index => used == null || !used.Contains(index));
                // A single file over the limit blocks the whole call. This method does no partial
                // trimming; that is done by LimitToFreeQuota.
                if (usedCount + newCount > FreeConversionLimit)
                {
                    _logs?.AddInfo("Conversion paused because the free conversion limit was reached for an MBOX file.");
                    UpgradeDialog.Show(
                        "You have reached the free limit of 10 converted emails for this MBOX file.\n" +
                        "Upgrade to Professional to continue converting.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Records a conversion against its source MBOX file's free quota. No-op when
        /// licensing is disabled or the user is licensed.
        /// </summary>
        private void IncrementFreeConversions(IEnumerable<EmailItem> emails)
        {
            // This mirrors the early exit in CheckFreeQuota, so nothing is recorded for licensed
            // users.
            if (!LicenseEnforcement.IsEnabled || IsLicensed)
                return;

            // The callers invoke this only after a conversion succeeded, so failed emails never
            // use up the allowance.
            foreach (var email in emails)
            {
                string key = FreeQuotaSourceKey(email);
                // The set for a file is created the first time that file has a successful
                // conversion. Because the dictionary is static, the set survives navigation and
                // lives for the rest of the process.
                if (!_freeConversionsByMbox.TryGetValue(key, out var set))
                {
                    set = new HashSet<int>();
                    _freeConversionsByMbox[key] = set;
                }
                // HashSet.Add ignores an index already present, so reconverting a message leaves
                // the count unchanged.
                set.Add(email.MessageIndex);
            }
        }

        private void IncrementFreeConversions(EmailItem email)
            => IncrementFreeConversions(new[] { email });

        /// <summary>
        /// Emails that have neither their own source path nor a current MBOX path all fall under
        /// one placeholder key, so they share a single ten-email allowance.
        /// </summary>
        private string FreeQuotaSourceKey(EmailItem email)
            => GetSourcePath(email) ?? "(unknown MBOX)";

        // Keeps only as many leading emails as each MBOX file has remaining under
        // the free quota, dropping the rest. FreeConversionLimit counts unique
        // email messages, not duplicate rows that resolve to the same source file.
        private List<EmailItem> LimitToFreeQuota(IEnumerable<EmailItem> emails, out int skipped)
        {
            // Output order follows GroupBy: groups appear in the order their first email appears,
            // and emails keep their original order within each group.
            var result = new List<EmailItem>();
            skipped = 0;

            foreach (var group in emails.GroupBy(FreeQuotaSourceKey, StringComparer.OrdinalIgnoreCase))
            {
                _freeConversionsByMbox.TryGetValue(group.Key, out var used);
                // The result is clamped at zero, so a file that is already at the limit admits no
                // new indexes at all.
                int remaining = Math.Max(0, FreeConversionLimit - (used?.Count ?? 0));
                var chosen = new HashSet<int>();

                // Example: 8 indexes are recorded, so remaining is 2, and the group lists indexes
                // 3 (recorded), 20, 21, 20, 22. The email with index 3 is kept as already
                // converted. 20 is chosen (1 of 2) and 21 is chosen (2 of 2). The second 20 is
                // kept because that index is already chosen. 22 is skipped, so skipped becomes 1.
                foreach (var email in group)
                {
                    bool alreadyConverted = used != null && used.Contains(email.MessageIndex);
                    // Already-converted emails and repeats of a chosen index are always kept,
                    // because they do not add to the count. Only new indexes compete for the
                    // remaining slots.
                    if (alreadyConverted || chosen.Contains(email.MessageIndex) || chosen.Count < remaining)
                    {
                        result.Add(email);
                        if (!alreadyConverted)
                            chosen.Add(email.MessageIndex);
                    }
                    else
                    {
                        skipped++;
                    }
                }
            }

            return result;
        }

        // Pluggable concerns exposed to the View via sub-ViewModels.
        public EmailListViewModel EmailList { get; }
        /// <summary>
        /// This panel is wired to EmailList in the constructor. The selection and next/previous
        /// events from either panel are routed through this class, so the navigation buttons stay
        /// in step with the list.
        /// </summary>
        public EmailPreviewViewModel EmailPreview { get; }
        public OutputSettingsViewModel OutputSettings { get; }

        // ── Loading overlay (parsing / file switching) ───────────────────────

        private bool _isLoading;
        /// <summary>
        /// Controls the loading overlay shown while an MBOX file is parsed or switched. It is set
        /// through SetLoadingState together with the overlay message.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private string _loadingMessage = string.Empty;
        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        private SidebarViewModel? _sidebar;

        /// <summary>
        /// While a run is under way, the conversion dialog is either shown as an overlay or
        /// collapsed to a minimized strip. The two flags below decide which one the view shows.
        /// </summary>
        private bool _isBatchRunning;
        private bool _isConversionDialogVisible;

        /// <summary>
        /// These counters describe only the step currently executing. Each conversion method resets
        /// them to zero at its start, so after a multi-mailbox run they hold the figures of the
        /// last group processed.
        /// </summary>
        private int _batchCompleted;
        private int _batchTotal;
        private int _batchFailed;
        private int _batchRemaining;
        private string? _minimizedStatusText;

        /// <summary>
        /// Changing this flag also notifies the two derived visibility properties, because they
        /// read it but have no setters of their own.
        /// </summary>
        public bool IsConversionDialogVisible
        {
            get => _isConversionDialogVisible;
            set
            {
                if (SetProperty(ref _isConversionDialogVisible, value))
                {
                    OnPropertyChanged(nameof(IsConversionOverlayVisible));
                    OnPropertyChanged(nameof(IsMinimizedProgressVisible));
                }
            }
        }

        /// <summary>
        /// The overlay and the minimized strip are mutually exclusive, and both are hidden once
        /// IsBatchRunning is false.
        /// </summary>
        public bool IsConversionOverlayVisible => IsBatchRunning && IsConversionDialogVisible;
        public bool IsMinimizedProgressVisible => IsBatchRunning && !IsConversionDialogVisible;

        private string _currentConvertingFormat = "PDF";
        private string _currentConvertingExtension = ".pdf";
        /// <summary>
        /// This index is 1-based and, together with TotalFormatsCount, forms the "n of m" shown in
        /// the dialog title while several formats are converted one after another.
        /// </summary>
        private int _currentFormatIndex = 1;
        private int _totalFormatsCount = 1;
        private string _currentFormatTitle = "Converting to PDF…";
        private string _currentSourceSummary = string.Empty;
        private string _outputDestinationInfo = string.Empty;

        public string CurrentConvertingFormat
        {
            get => _currentConvertingFormat;
            private set => SetProperty(ref _currentConvertingFormat, value);
        }

        public string CurrentConvertingExtension
        {
            get => _currentConvertingExtension;
            private set => SetProperty(ref _currentConvertingExtension, value);
        }

        public int CurrentFormatIndex
        {
            get => _currentFormatIndex;
            private set => SetProperty(ref _currentFormatIndex, value);
        }

        public int TotalFormatsCount
        {
            get => _totalFormatsCount;
            private set => SetProperty(ref _totalFormatsCount, value);
        }

        public string CurrentFormatTitle
        {
            get => _currentFormatTitle;
            private set => SetProperty(ref _currentFormatTitle, value);
        }

        public string CurrentSourceSummary
        {
            get => _currentSourceSummary;
            private set => SetProperty(ref _currentSourceSummary, value);
        }

        public string OutputDestinationInfo
        {
            get => _outputDestinationInfo;
            private set => SetProperty(ref _outputDestinationInfo, value);
        }

        /// <summary>
        /// Holds one entry per selected format, in the same order as the selected formats. The
        /// conversion loop therefore updates FormatQueue[fmtIndex] for the format being converted.
        /// </summary>
        public ObservableCollection<FormatQueueItem> FormatQueue { get; } = new();

        public int BatchRemaining
        {
            get => _batchRemaining;
            set => SetProperty(ref _batchRemaining, value);
        }

        public string MinimizedStatusText
        {
            // A blank override falls back to a text built from the counters, for example
            // "Converting to PDF: 3/10 emails". Setting an empty string brings that default back.
            get => string.IsNullOrWhiteSpace(_minimizedStatusText)
                ? $"Converting to {CurrentConvertingFormat}: {BatchCompleted}/{BatchTotal} emails"
                : _minimizedStatusText;
            set => SetProperty(ref _minimizedStatusText, value);
        }

        public RelayCommand HideConversionDialogCommand { get; }
        public RelayCommand ShowConversionDialogCommand { get; }

        public bool IsBatchRunning
        {
            get => _isBatchRunning;
            set
            {
                // Changing this flag also notifies the two derived visibility properties, so the
                // view switches between overlay, strip and nothing.
                if (SetProperty(ref _isBatchRunning, value))
                {
                    OnPropertyChanged(nameof(IsConversionOverlayVisible));
                    OnPropertyChanged(nameof(IsMinimizedProgressVisible));
                }
            }
        }

        private string _batchStatus = string.Empty;
        public string BatchStatus
        {
            get => _batchStatus;
            set => SetProperty(ref _batchStatus, value);
        }

        public int BatchCompleted
        {
            get => _batchCompleted;
            set
            {
                // The backing field of BatchRemaining is recomputed directly, bypassing its
                // setter, and then notified by hand. Example: total 10, completed 3, failed 2
                // gives 10 − 5 = 5, clamped at 0.
                if (SetProperty(ref _batchCompleted, value))
                {
                    _batchRemaining = Math.Max(0, BatchTotal - (BatchCompleted + BatchFailed));
                    OnPropertyChanged(nameof(BatchRemaining));
                    OnPropertyChanged(nameof(MinimizedStatusText));
                }
            }
        }

        public int BatchTotal
        {
            get => _batchTotal;
            set
            {
                // BatchRemaining follows the same derivation here as in the BatchCompleted setter,
                // so changing the total alone also updates the remaining count.
                if (SetProperty(ref _batchTotal, value))
                {
                    _batchRemaining = Math.Max(0, BatchTotal - (BatchCompleted + BatchFailed));
                    OnPropertyChanged(nameof(BatchRemaining));
                    OnPropertyChanged(nameof(MinimizedStatusText));
                }
            }
        }

        public int BatchFailed
        {
            get => _batchFailed;
            set
            {
                // BatchRemaining follows the same derivation here as well, so a failure lowers the
                // remaining count just as a success does.
                if (SetProperty(ref _batchFailed, value))
                {
                    _batchRemaining = Math.Max(0, BatchTotal - (BatchCompleted + BatchFailed));
                    OnPropertyChanged(nameof(BatchRemaining));
                    OnPropertyChanged(nameof(MinimizedStatusText));
                }
            }
        }

        /// <summary>
        /// This command can run only while IsBatchRunning is true. Code that flips the flag outside
        /// the constructor calls RaiseCanExecuteChanged so the Stop button's enabled state
        /// refreshes.
        /// </summary>
        public RelayCommand CancelBatchCommand { get; }
        public RelayCommand DismissNotificationCommand { get; }

        // Notifications go to the in-app Logs only. Modal dialogs are reserved for
        // blocking/input requests (confirmations and required setup steps).
        private void ShowInAppNotification(string message, bool success)
        {
            // A success becomes an info entry; a failure becomes a failure entry with a fixed
            // heading. With no logs attached, the message is dropped.
            if (success)
                _logs?.AddInfo(message);
            else
                _logs?.AddFailure("Operation failed", message);
        }

        private bool _toastVisible;
        private string _toastMessage = string.Empty;
        private bool _cancelToastVisible;
        private string _cancelToastMessage = string.Empty;
        private DispatcherTimer? _toastTimer;
        private DispatcherTimer? _cancelToastTimer;

        public bool ToastVisible
        {
            get => _toastVisible;
            set => SetProperty(ref _toastVisible, value);
        }

        public string ToastMessage
        {
            get => _toastMessage;
            set => SetProperty(ref _toastMessage, value);
        }

        public bool CancelToastVisible
        {
            get => _cancelToastVisible;
            set => SetProperty(ref _cancelToastVisible, value);
        }

        public string CancelToastMessage
        {
            get => _cancelToastMessage;
            set => SetProperty(ref _cancelToastMessage, value);
        }

        private void ShowSuccessToast(string message)
        {
            // Setting the message before the flag means that when the toast becomes visible it
            // already shows the new text.
            ToastMessage  = message;
            ToastVisible  = true;

            // Stopping the previous timer before creating a new one keeps an older toast's tick
            // from hiding this newer toast early.
            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            // The handler reads the field itself, so it stops whichever timer the field holds when
            // it ticks. A timer that was stopped by a later toast never ticks.
            _toastTimer.Tick += (_, _) => { ToastVisible = false; _toastTimer.Stop(); };
            _toastTimer.Start();
        }

        private void ShowCancelToast(string message)
        {
            // Posting to the application dispatcher means the properties and the DispatcherTimer
            // are touched on the UI thread, whatever thread the caller is on. The toast therefore
            // appears asynchronously, after this method has returned.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CancelToastMessage = message;
                CancelToastVisible = true;
                _cancelToastTimer?.Stop();
                _cancelToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
                _cancelToastTimer.Tick += (_, _) => { CancelToastVisible = false; _cancelToastTimer.Stop(); };
                _cancelToastTimer.Start();
            });
        }

        /// <summary>
        /// This gate admits one operation at a time. RunConvertRequestAsync tries it with a zero
        /// timeout, so a second convert request is refused with a message rather than queued behind
        /// the first.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new(1, 1);

        public ConvertViewModel()
        {
            EmailList       = new EmailListViewModel();
            EmailPreview    = new EmailPreviewViewModel();
            OutputSettings  = new OutputSettingsViewModel();

            // Hooks the preview panel to the list before the event handlers below are attached.
            EmailList.WirePreviewNavigation(EmailPreview);

            // Cancellation only signals the shared source. Each conversion method watches the
            // token and does its own cleanup in its finally block.
            CancelBatchCommand = new RelayCommand(
                () => _batchCts?.Cancel(),
                () => IsBatchRunning);

            HideConversionDialogCommand = new RelayCommand(() => IsConversionDialogVisible = false);
            ShowConversionDialogCommand = new RelayCommand(() => IsConversionDialogVisible = true);
            DismissNotificationCommand = new RelayCommand(() => { });

            EmailList.EmailSelected += OnEmailSelected;
            // After the list moves to another email, the preview's navigation buttons are
            // refreshed from the list's new position. The list's EmailSelected event then loads
            // that email.
            EmailPreview.PreviousRequested += () =>
            {
                EmailList.NavigatePrevious();
                UpdateNavigationState();
            };
            EmailPreview.NextRequested += () =>
            {
                EmailList.NavigateNext();
                UpdateNavigationState();
            };
            // The returned task is discarded, because RunConvertRequestAsync catches cancellation
            // and every other exception itself and releases the gate in its finally block.
            OutputSettings.ConvertRequested += () => _ = RunConvertRequestAsync();
        }

        /// <summary>
        /// Cancels any in-flight preview-load and batch-conversion operations. Called by
        /// the window on close so no background work continues after the app shuts down.
        /// </summary>
        public void CancelAllOperations()
        {
            // Each call is wrapped in its own try/catch, so a source that has already been
            // disposed, which makes Cancel throw, does not keep the other source from being
            // cancelled during shutdown.
            try { _previewLoadCts?.Cancel(); } catch { }
            try { _batchCts?.Cancel(); } catch { }
        }

        public void SetupServices(IMboxParserService parser, IPdfConverterService pdfService,
            IEmailExportService exportService, IConversionCheckpointService checkpoint,
            string mboxFilePath, LogsViewModel? logs = null, SidebarViewModel? sidebar = null)
        {
            // Every service reference is replaced on each call. The logs reference is replaced
            // even when null is passed, which turns logging off from then on.
            _parser         = parser;
            _pdfService     = pdfService;
            _exportService  = exportService;
            _checkpoint     = checkpoint;
            _currentMboxPath = mboxFilePath;
            _logs           = logs;
            // The sidebar is replaced only when one is passed, so a sidebar set earlier through
            // SetSidebar survives calls that omit it.
            if (sidebar != null)
                _sidebar = sidebar;
        }

        public void SetSidebar(SidebarViewModel sidebar)
        {
            _sidebar = sidebar;
        }

        /// <summary>
        /// Only the path used for fallbacks and output-folder names changes here. The services and
        /// the list are left as they are.
        /// </summary>
        public void SetCurrentMbox(string path)
        {
            _currentMboxPath = path;
        }

        public void SetLoadingState(bool loading, string message = "")
        {
            IsLoading = loading;
            LoadingMessage = message;
        }

        /// <summary>
        /// Clears all state so switching from Converter to View Mbox starts clean.
        /// </summary>
        public void ResetToInitialState()
        {
            // Cancel any async work from a previous file so it can't keep writing logs
            // or overwriting preview state after the shell has moved away.
            _previewLoadCts?.Cancel();
            // Cancel runs before Dispose, so any work still holding the token observes
            // cancellation rather than touching a disposed source.
            _previewLoadCts?.Dispose();
            _previewLoadCts = null;

            _batchCts?.Cancel();
            _batchCts?.Dispose();
            _batchCts = null;

            // With no current path, GetSourcePath can only return an email's own SourceFilePath
            // until a new file is set.
            _currentMboxPath = null;

            EmailList.ResetToInitialState();
            EmailPreview.LoadEmail(null);
            EmailPreview.IsLoadingBody = false;
            EmailPreview.CanNavigatePrevious = false;
            EmailPreview.CanNavigateNext = false;
            OutputSettings.ResetToDefaults();
            IsBatchRunning = false;
            IsConversionDialogVisible = false;
            // The progress fields go back to the same defaults their field initializers give.
            CurrentFormatIndex = 1;
            TotalFormatsCount = 1;
            CurrentConvertingFormat = "PDF";
            CurrentConvertingExtension = ".pdf";
            CurrentFormatTitle = "Converting to PDF…";
            CurrentSourceSummary = string.Empty;
            OutputDestinationInfo = string.Empty;
            FormatQueue.Clear();
            BatchStatus = string.Empty;
            // SetProperty raises notifications only when a value actually changes, so when the
            // counters are already zero these setters notify nothing.
            BatchCompleted = 0;
            BatchTotal = 0;
            BatchFailed = 0;
            ToastVisible = false;
            ToastMessage = string.Empty;
            CancelToastVisible = false;
            CancelToastMessage = string.Empty;
            SetLoadingState(false, "");
            // These two are raised explicitly because the counter setters above notify them only
            // on an actual change, and the view must refresh either way.
            OnPropertyChanged(nameof(BatchRemaining));
            OnPropertyChanged(nameof(MinimizedStatusText));
            // IsBatchRunning has just been cleared, so the command's enabled state must be
            // re-queried.
            CancelBatchCommand.RaiseCanExecuteChanged();
        }

        // ── Single preview ────────────────────────────────────────────────────

        private async void OnEmailSelected(EmailItem email)
        {
            // Cancel any previous preview-load before starting a new one
            _previewLoadCts?.Cancel();
            // The source is replaced rather than reset, so the token captured below belongs to
            // this selection alone.
            _previewLoadCts?.Dispose();
            _previewLoadCts = new CancellationTokenSource();
            var ct = _previewLoadCts.Token;

            // Any parsing overlay is dropped, and the preview immediately shows whatever content
            // the email already has before any body load starts.
            SetLoadingState(false, "");
            EmailPreview.LoadEmail(email);
            EmailPreview.IsLoadingBody = false;
            UpdateNavigationState();

            // A load is started when the body is missing, or when the email reports attachments
            // that have not been read yet. It also needs a parser and a known source path. A null
            // email only clears the preview.
            if (email != null && ((!email.IsBodyLoaded || NeedsAttachmentLoadForPreview(email)) && _parser != null && !string.IsNullOrEmpty(GetSourcePath(email))))
            {
                EmailPreview.IsLoadingBody = true;
                try
                {
                    // The email object itself and this selection's token are handed to the parser,
                    // so choosing another email cancels this load.
                    await _parser.LoadEmailBodyAsync(GetSourcePath(email), email, ct);
                }
                catch (OperationCanceledException)
                {
                    // Preview-load cancelled because the user selected a different
                    // email (or switched files). Not a failure — leave it quiet.
                }
                catch (Exception ex)
                {
                    // A failure is reported only if this selection is still the current one.
                    // Errors from superseded loads are ignored.
                    if (!ct.IsCancellationRequested)
                    {
                        // The placeholder body is marked as loaded, so selecting the email again
                        // does not retry the body load unless its attachments still need loading.
                        email.Body = $"(Could not load email body: {ex.Message})";
                        email.IsBodyLoaded = true;
                        _logs?.AddFailure("Email preview", "The email preview could not be loaded.");
                    }
                }
                finally
                {
                    // Don't drop the flag if a newer selection/file-switch is already active —
                    // only the currently-loading email may clear it.
                    if (!ct.IsCancellationRequested && EmailPreview.CurrentEmail == email)
                        EmailPreview.IsLoadingBody = false;
                }
            }
        }

        private async Task RunConvertRequestAsync()
        {
            // WaitAsync(0) returns false at once when another convert request holds the gate.
            if (!await _operationGate.WaitAsync(0))
            {
                AppDialog.ShowInfo("A conversion is already running. Stop or finish it before starting another.", "Converter Busy");
                return;
            }

            try
            {
                await ConvertCurrentEmailAsync();
            }
            catch (OperationCanceledException)
            {
                // A cancellation that escapes the conversion steps ends here as a short toast
                // instead of an error dialog.
                ShowCancelToast("Operation cancelled");
            }
            catch (Exception ex)
            {
                // Unhandled failures are both logged and shown in a modal dialog, because no
                // conversion dialog handles them at this level.
                _logs?.AddFailure("Conversion", "The conversion could not be completed.");
                AppDialog.ShowError("The conversion could not be completed.\n\n" + ex.Message, "Conversion Error");
            }
            finally
            {
                // The gate is released on every exit path, including early returns inside
                // ConvertCurrentEmailAsync, so the next request can enter.
                _operationGate.Release();
            }
        }

        private async Task ConvertCurrentEmailAsync()
        {
            // Besides validating the output folder, this normalizes SavePath to a full path and
            // creates it, so every path built below rests on an existing folder.
            if (!EnsureOutputPath())
                return;

            // Without a sidebar the checked-folder list is empty, and selection falls through to
            // the list or preview branch below.
            var checkedFolders = _sidebar?.GetCheckedFolders().ToList() ?? new List<FolderItem>();
            var checkedMboxPaths = new HashSet<string>(checkedFolders.Select(f => f.FilePath), StringComparer.OrdinalIgnoreCase);

            // Guide the user if any checked MBOX has no individually-selected emails.
            if (checkedFolders.Count > 1 || (checkedFolders.Count == 1 && (_sidebar?.SelectAllChecked ?? false)))
            {
                var uncheckedFolders = new List<FolderItem>();
                foreach (var folder in checkedFolders)
                {
                    // Emails are matched to a folder by case-insensitive path comparison. Emails
                    // with an empty SourceFilePath never count towards any folder.
                    int count = EmailList.AllEmailsForBatch?.Count(e =>
                        e.IsSelected && !string.IsNullOrEmpty(e.SourceFilePath) &&
                        string.Equals(e.SourceFilePath, folder.FilePath, StringComparison.OrdinalIgnoreCase)) ?? 0;
                    if (count == 0)
                        uncheckedFolders.Add(folder);
                }

                if (uncheckedFolders.Count > 0)
                {
                    if (uncheckedFolders.Count == 1)
                    {
                        var f = uncheckedFolders[0];
                        AppDialog.ShowInfo(
                            $"Please select the desired emails to convert from '{f.Name}'.\n\n" +
                            $"Click on '{f.Name}' in the file panel on the left to select its emails before converting.",
                            "Select Emails to Convert");
                    }
                    else
                    {
                        string names = string.Join("\n", uncheckedFolders.Select(f => $"  • {f.Name}"));
                        AppDialog.ShowInfo(
                            $"Please select the desired emails to convert for each checked MBOX file.\n\n" +
                            $"The following MBOX file(s) have no emails selected:\n{names}\n\n" +
                            $"Click on each file in the file panel on the left to select its emails before converting.",
                            "Select Emails to Convert");
                    }
                    return;
                }
            }

            // If nothing is checked in the sidebar, use whatever the user has clicked/highlighted
            // in the email list. That lets them convert a specific email without having to
            // also check the owning folder.
            List<EmailItem> selectedEmails;
            // With folders checked, emails selected in those folders take precedence. Only when
            // none are selected is every email of the checked folders used.
            if (checkedFolders.Count > 0)
            {
                // Prefer emails the user has actually selected (IsSelected) from
                // the folders that are currently checked.
                var selectedFromCheckedFolders = EmailList.AllEmailsForBatch?
                    .Where(e => e.IsSelected && !string.IsNullOrEmpty(e.SourceFilePath)
                             && checkedMboxPaths.Contains(e.SourceFilePath))
                    .ToList();

                if (selectedFromCheckedFolders != null && selectedFromCheckedFolders.Count > 0)
                {
                    selectedEmails = selectedFromCheckedFolders;
                }
                else
                {
                    // No individual selection — fall back to every email in the checked folders.
                    var checkedEmails = EmailList.AllEmailsForBatch?
                        .Where(e => !string.IsNullOrEmpty(e.SourceFilePath) && checkedMboxPaths.Contains(e.SourceFilePath))
                        .ToList();
                    selectedEmails = checkedEmails ?? new List<EmailItem>();
                }
            }
            else
            {
                // No folder checked: fall back to explicitly selected emails
                // in the list, or the email currently shown in preview.
                var selectedInList = EmailList.AllEmailsForBatch?
                    .Where(e => e.IsSelected)
                    .ToList();
                // With no folders checked, emails selected in the list win. Failing that, the
                // email open in the preview is used, and failing that the list is empty and the
                // user is told.
                if (selectedInList != null && selectedInList.Count > 0)
                {
                    selectedEmails = selectedInList;
                }
                else if (EmailPreview.CurrentEmail != null)
                {
                    selectedEmails = new List<EmailItem> { EmailPreview.CurrentEmail };
                }
                else
                {
                    selectedEmails = new List<EmailItem>();
                }
            }

            if (selectedEmails.Count == 0)
            {
                AppDialog.ShowInfo(
                    "Please select at least one MBOX file or email to convert.",
                    "No Items Selected");
                return;
            }

            // Worked example: two checked folders and 30 chosen emails give "2 MBOX files (30
            // emails)". With one folder, its name replaces the count, and with none the text is
            // "30 selected email(s)".
            string sourceSummary = checkedFolders.Count > 1
                ? $"{checkedFolders.Count} MBOX files ({selectedEmails.Count} emails)"
                : checkedFolders.Count == 1
                    ? $"{checkedFolders[0].Name} ({selectedEmails.Count} emails)"
                    : $"{selectedEmails.Count} selected email(s)";

            // The dialog's mode is seeded from the merge checkbox each time. What it returns is
            // stored in _lastExportMode and drives the rest of the run.
            var mergeMode = OutputSettings.MergeIntoSinglePdf ? ExportMode.SingleMergedFile : ExportMode.OnePerEmail;
            // A false result means the user closed the dialog, and the request ends without
            // changing state.
            if (!ExportOptionsDialog.PickFormats(_lastExportFormats, mergeMode, out var selectedFormats, out var selectedMode, sourceSummary))
                return;

            _lastExportFormats = selectedFormats;
            _lastExportMode = selectedMode;

            _logs?.AddInfo($"Conversion started for {selectedEmails.Count} email(s) across {selectedFormats.Count} format(s).");

            // Free quota: keep only as many leading emails as each MBOX file has left,
            // and remember whether anything had to be dropped once the run completes.
            bool freeQuotaTrimmed = false;
            // This starts at the full count and is overwritten only after trimming. It supplies
            // the number quoted in the upgrade prompt shown after the run.
            int freeTrimmedTotal = selectedEmails.Count;
            if (LicenseEnforcement.IsEnabled && !IsLicensed)
            {
                // Trimming keeps only the indexes each file still has room for, so at most ten
                // unique emails per file are converted.
                selectedEmails = LimitToFreeQuota(selectedEmails, out int trimmedCount);
                freeQuotaTrimmed = trimmedCount > 0;
                freeTrimmedTotal = selectedEmails.Count;
                // When every selected email was trimmed, no run is started and the upgrade prompt
                // is shown instead.
                if (freeTrimmedTotal == 0)
                {
                    UpgradeDialog.Show(
                        "You have reached the free limit of 10 converted emails for each selected MBOX file.\n" +
                        "Upgrade to Professional to continue converting your archive.");
                    return;
                }
            }

            // Initialize format queue tracking
            FormatQueue.Clear();
            // One queue entry is created per chosen format, each starting as Queued. The
            // conversion loop later addresses the entries by the same index it uses for
            // selectedFormats.
            foreach (var format in selectedFormats)
            {
                FormatQueue.Add(new FormatQueueItem
                {
                    Format = format,
                    Name = format.DisplayName(),
                    Extension = "." + format.Extension(),
                    Status = "Queued"
                });
            }
            TotalFormatsCount = selectedFormats.Count;

            // With zero or one checked folder, the name comes from that folder, then from the
            // current MBOX file, then a generic label. Several folders are summarized by their
            // count.
            CurrentSourceSummary = checkedFolders.Count <= 1
                ? $"Source: {(checkedFolders.FirstOrDefault()?.Name ?? Path.GetFileName(_currentMboxPath) ?? "Selected emails")} · {selectedEmails.Count} emails · {(_lastExportMode == ExportMode.SingleMergedFile ? "Single merged file" : "One file per email")}"
                : $"Sources: {checkedFolders.Count} mailboxes · {selectedEmails.Count} emails · {(_lastExportMode == ExportMode.SingleMergedFile ? "Single merged file" : "One file per email")}";

            // This path is only for display. The actual output folders are computed per email or
            // per mailbox group by OutDir and OutMergedDir when writing.
            string mergedOutDir = checkedFolders.Count <= 1
                ? Path.Combine(OutputSettings.SavePath, "Mbox converter", SafePathSegment(Path.GetFileNameWithoutExtension(checkedFolders.FirstOrDefault()?.FilePath ?? _currentMboxPath ?? ""), "mbox"))
                : Path.Combine(OutputSettings.SavePath, "Mbox converter");

            OutputDestinationInfo = $"Destination: {mergedOutDir}";

            // Setting IsBatchRunning before calling the inner steps makes each of them see a run
            // already under way. Their ownsRun is then false, and teardown is left to the finally
            // block below.
            IsBatchRunning = true;
            IsConversionDialogVisible = true;

            try
            {
                // Grouping uses GetSourcePath, which already falls back to the current MBOX path.
                // An email ends up without a source only when both paths are missing.
                var emailsByMbox = selectedEmails
                    .Where(e => !string.IsNullOrEmpty(GetSourcePath(e)))
                    .GroupBy(GetSourcePath)
                    .Where(g => !string.IsNullOrEmpty(g.Key))
                    .ToList();

                // Emails without a source are added as their own group under the fallback key,
                // unless a group with that key is already present.
                var emailsWithoutSource = selectedEmails.Where(e => string.IsNullOrEmpty(GetSourcePath(e))).ToList();
                if (emailsWithoutSource.Count > 0)
                {
                    string fallbackSource = _currentMboxPath ?? "Selected_Emails";
                    bool hasFallback = emailsByMbox.Any(g => string.Equals(g.Key, fallbackSource, StringComparison.OrdinalIgnoreCase));
                    if (!hasFallback)
                        emailsByMbox.AddRange(emailsWithoutSource.GroupBy(_ => fallbackSource));
                }

                // As a last resort, all selected emails form one group, keyed by the current path
                // or a generic name.
                if (emailsByMbox.Count == 0)
                    emailsByMbox = selectedEmails.GroupBy(_ => _currentMboxPath ?? "Emails").ToList();

                bool multipleMboxes = emailsByMbox.Count > 1;
                bool originalOpenFolder = OutputSettings.OpenFolderAfterConversion;
                // With several mailboxes, the inner steps are kept from each opening a folder. The
                // setting is restored in the finally block, and the shared root is opened once
                // afterwards.
                if (multipleMboxes)
                    OutputSettings.OpenFolderAfterConversion = false;

                try
                {
                    // Formats form the outer loop and mailbox groups the inner one, so every
                    // mailbox is finished for one format before the next format starts.
                    for (int fmtIndex = 0; fmtIndex < selectedFormats.Count; fmtIndex++)
                    {
                        var format = selectedFormats[fmtIndex];
                        CurrentFormatIndex = fmtIndex + 1;
                        CurrentConvertingFormat = format.DisplayName();
                        CurrentConvertingExtension = "." + format.Extension();
                        CurrentFormatTitle = selectedFormats.Count > 1
                            ? $"Converting to {format.DisplayName().ToUpperInvariant()} ({fmtIndex + 1} of {selectedFormats.Count})…"
                            : $"Converting to {format.DisplayName().ToUpperInvariant()}…";
                        // The properties were already notified by their setters when their values
                        // changed. These calls re-raise them, so the view refreshes even when a
                        // value repeats from the previous format.
                        OnPropertyChanged(nameof(CurrentConvertingFormat));
                        OnPropertyChanged(nameof(CurrentConvertingExtension));
                        OnPropertyChanged(nameof(CurrentFormatIndex));
                        OnPropertyChanged(nameof(TotalFormatsCount));
                        OnPropertyChanged(nameof(CurrentFormatTitle));
                        OnPropertyChanged(nameof(MinimizedStatusText));
                        FormatQueue[fmtIndex].Status = "Converting";
                        bool formatSuccess = true;

                        // A cancel that arrived before this format started marks the format
                        // Cancelled and skips all later formats, which keep their Queued status.
                        if (_batchCts != null && _batchCts.IsCancellationRequested)
                        {
                            FormatQueue[fmtIndex].Status = "Cancelled";
                            break;
                        }

                        for (int mboxIndex = 0; mboxIndex < emailsByMbox.Count; mboxIndex++)
                        {
                            // Cancellation stops between mailbox groups as well. The check after
                            // this loop then labels the format.
                            if (_batchCts != null && _batchCts.IsCancellationRequested)
                                break;

                            var mboxGroup = emailsByMbox[mboxIndex];
                            // GroupBy never yields an empty group, so mboxEmails[0] below always
                            // exists.
                            var mboxEmails = mboxGroup.ToList();
                            string mboxName = Path.GetFileNameWithoutExtension(mboxGroup.Key);
                            if (string.IsNullOrWhiteSpace(mboxName))
                                mboxName = "Emails";

                            if (multipleMboxes)
                            {
                                // Per-mailbox status is shown only for multi-mailbox runs.
                                // Single-mailbox runs keep the status text set by the conversion
                                // step itself.
                                BatchStatus = $"[{format.DisplayName()}] Processing {mboxName} ({mboxIndex + 1} of {emailsByMbox.Count})…";
                                MinimizedStatusText = BatchStatus;
                            }

                            switch (format)
                            {
                                case ExportFormat.Pdf:
                                    // Merged mode makes one combined PDF per mailbox group.
                                    // Otherwise, a group of several emails goes through the
                                    // parallel batch path and a single email through the one-email
                                    // path.
                                    if (_lastExportMode == ExportMode.SingleMergedFile)
                                        await ConvertMergedAsync(mboxEmails);
                                    else if (mboxEmails.Count > 1)
                                        await ConvertAllEmailsAsync(emailsOverride: mboxEmails);
                                    else
                                        await ConvertSingleEmailToPdfAsync(mboxEmails[0]);
                                    // Treat this PDF batch item as "done" unless every email failed.
                                    if (BatchFailed > 0 && BatchCompleted == 0)
                                        formatSuccess = false;
                                    break;
                                default:
                                    // Every non-PDF format goes through the export service. A
                                    // false result, including a quota block or a cancellation,
                                    // marks the format as failed.
                                    bool exportSuccess = await ExportSelectedEmailsAsync(mboxEmails, format, _lastExportMode);
                                    if (!exportSuccess)
                                        formatSuccess = false;
                                    break;
                            }
                        }

                        // If user clicked X to cancel during this format, mark as Cancelled
                        if (_batchCts != null && _batchCts.IsCancellationRequested)
                        {
                            FormatQueue[fmtIndex].Status = "Cancelled";
                            break;
                        }
                        else
                        {
                            FormatQueue[fmtIndex].Status = formatSuccess ? "Done" : "Failed";
                        }
                    }
                }
                finally
                {
                    // The setting is restored even when a step throws, so the user's checkbox
                    // choice survives the run.
                    OutputSettings.OpenFolderAfterConversion = originalOpenFolder;
                }

                // Open out folder once — only if still checked AND batch was not cancelled
                if (originalOpenFolder && multipleMboxes)
                {
                    // A cancelled run does not open the folder. The root folder is opened only if
                    // it actually exists by then.
                    if (_batchCts == null || !_batchCts.IsCancellationRequested)
                    {
                        string baseOutRoot = Path.Combine(OutputSettings.SavePath, "Mbox converter");
                        if (Directory.Exists(baseOutRoot))
                            OpenFolder(baseOutRoot);
                    }
                }
            }
            finally
            {
                // This finally block runs for every outcome of the format loop and is the single
                // teardown point for runs started here, since the inner steps did not own the
                // state.
                IsBatchRunning = false;
                IsConversionDialogVisible = false;
                // The inner steps leave the cancellation source to this caller; it is dropped
                // here, so a cancelled one never reaches the next run.
                _batchCts?.Dispose();
                // Clearing the field after disposal means the next run creates a fresh source
                // instead of reusing one that was cancelled.
                _batchCts = null;
            }

            // Once the selected emails are converted, prompt the user to upgrade for the
            // rest of the MBOX file if the free quota cut anything off.
            if (freeQuotaTrimmed)
            {
                // The prompt follows any run in which emails were trimmed. It quotes the number of
                // emails left after trimming.
                UpgradeDialog.Show(
                    $"Your {freeTrimmedTotal} free email(s) have been converted successfully!\n" +
                    "Upgrade to Professional to convert the remaining emails from your archive.");
            }
        }

        private async Task ConvertSingleEmailToPdfAsync(EmailItem email)
        {
            // A one-element quota check blocks the email only when it is new and its file is
            // already at ten.
            if (!CheckFreeQuota(new[] { email }))
                return;

            // When the PDF engine's native library is missing, the user is warned and nothing is
            // converted.
            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            // The counters describe a single-email run, so the minimized strip shows 0/1 until the
            // result arrives.
            BatchCompleted = 0;
            BatchTotal     = 1;
            BatchFailed    = 0;
            BatchRemaining = 1;
            // A null subject yields "Converting: …" because concatenating a null string adds
            // nothing.
            BatchStatus    = "Converting: " + email.Subject?.TrimLength(60) + "…";
            MinimizedStatusText = BatchStatus;

            // Missing bodies, or attachments that are needed but not read yet, are loaded first.
            // This happens only when a current MBOX path is set, even though the load itself reads
            // from the email's own source path.
            if (NeedsEmailContentForConversion(email) && _parser != null && !string.IsNullOrEmpty(_currentMboxPath))
            {
                _logs?.AddInfo("Preparing email: " + DisplaySubject(email));
                try
                {
                    // The default token makes this load non-cancellable. Any failure is ignored,
                    // and conversion goes on with the content already present.
                    await _parser.LoadEmailBodyAsync(GetSourcePath(email), email, default);
                }
                catch
                {
                    // Conversion continues with whatever content is already available.
                }
            }

            _logs?.AddInfo("Creating PDF: " + DisplaySubject(email));
            try
            {
                // This call also uses the default token, so cancelling during a single-email
                // conversion takes effect only at the caller's next check.
                var result = await _pdfService!.ConvertEmailToPdfAsync(
                    email, OutDir(email), OutputSettings.NamingFormat, OutputSettings.SaveAttachments, default);

                if (result.Success)
                {
                    BatchCompleted = 1;
                    BatchRemaining = 0;
                    // Quota is recorded only on success, so a failed conversion can be retried
                    // without using up the allowance.
                    IncrementFreeConversions(email);
                    EmailPreview.SetPdfResult(result);
                    _logs?.AddSuccess(email.Subject, result.PdfFilePath);
                    ShowSuccessToast("✓  PDF saved successfully");

                    // When running under a multi-mailbox run, this flag is temporarily off, so the
                    // folder is not opened here for each mailbox.
                    if (OutputSettings.OpenFolderAfterConversion && !string.IsNullOrEmpty(result.PdfFilePath))
                        OpenFolder(Path.GetDirectoryName(result.PdfFilePath));
                }
                else
                {
                    BatchFailed    = 1;
                    BatchRemaining = 0;
                    _logs?.AddFailure(DisplaySubject(email), "The PDF could not be created.");
                    // Errors get a modal dialog only when the conversion dialog is hidden. While
                    // it is visible, they go to the in-app log so the run is not interrupted.
                    if (!IsConversionDialogVisible)
                        AppDialog.ShowError("Conversion failed:\n\n" + result.ErrorMessage, "PDF Conversion Error");
                    else
                        ShowInAppNotification("PDF conversion failed: " + result.ErrorMessage, false);
                }
            }
            catch (Exception ex)
            {
                BatchFailed    = 1;
                BatchRemaining = 0;
                _logs?.AddFailure(DisplaySubject(email), "The PDF could not be created.");
                if (!IsConversionDialogVisible)
                    AppDialog.ShowError("Unexpected error:\n\n" + ex.Message, "Error");
                else
                    ShowInAppNotification("PDF conversion error: " + ex.Message, false);
            }
        }

        private async Task<bool> ExportSelectedEmailsAsync(List<EmailItem> targets, ExportFormat format, ExportMode mode)
        {
            // Without an export service, the format is reported as failed at once, before any
            // counters change.
            if (_exportService == null)
            {
                if (!IsConversionDialogVisible)
                    AppDialog.ShowError("Export service is unavailable.", "Export Error");
                else
                    ShowInAppNotification("Export service is unavailable.", false);
                return false;
            }

            // A quota block returns false, so the calling loop marks this format Failed rather
            // than Done.
            if (!CheckFreeQuota(targets))
                return false;

            // The source is shared with a run already under way and is replaced only when missing
            // or already cancelled.
            if (_batchCts == null || _batchCts.IsCancellationRequested)
                _batchCts = new CancellationTokenSource();
            var ct = _batchCts.Token;

            // A run already under way belongs to the orchestrating caller, which tears it down.
            bool ownsRun   = !IsBatchRunning;
            IsBatchRunning = true;
            BatchCompleted = 0;
            BatchFailed    = 0;
            BatchTotal     = targets.Count;
            BatchRemaining = targets.Count;
            BatchStatus    = $"Preparing {format.DisplayName()} export…";
            MinimizedStatusText = BatchStatus;
            _logs?.AddInfo($"Preparing {format.DisplayName()} export for {targets.Count} email(s).");
            CancelBatchCommand.RaiseCanExecuteChanged();

            // Body loading errors other than cancellation are swallowed here. Even a cancellation
            // is caught, and the export is still attempted with the cancelled token.
            if (_parser != null)
            {
                BatchStatus = $"Loading {targets.Count} email bodies…";
                MinimizedStatusText = BatchStatus;
                try
                {
                    await LoadBodiesAsync(targets, ct);
                }
                catch
                {
                    // The export service works with whatever content could be loaded.
                }
            }

            BatchStatus = $"Exporting to {format.DisplayName()}…";
            MinimizedStatusText = BatchStatus;
            _logs?.AddInfo($"Creating {format.DisplayName()} output.");

            try
            {
                // Attachments are handed to the exporter only for the EML, EMLX, PST and MSG
                // formats, and only when SaveAttachments is on. All other formats get false.
                bool includeAttachments = OutputSettings.SaveAttachments &&
                    (format == ExportFormat.Eml || format == ExportFormat.Emlx ||
                     format == ExportFormat.Pst || format == ExportFormat.Msg);

                // Each progress message is posted to the dispatcher, so the counters are changed
                // on the UI thread even when the export service reports from a worker thread.
                var progress = new Progress<string>(msg =>
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        BatchStatus = $"[{format.DisplayName()}]  {msg}";
                        // The first number of an "N of M" message becomes the completed count.
                        // Example: "Writing 12 of 40" with 40 targets sets completed to 12 and
                        // remaining to 28. Messages without that pattern only change the status
                        // text.
                        var match = Regex.Match(msg, @"(\d+)\s+of\s+(\d+)");
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int done))
                            BatchCompleted = done;
                        BatchRemaining = Math.Max(0, BatchTotal - (BatchCompleted + BatchFailed));
                        OnPropertyChanged(nameof(BatchRemaining));
                        OnPropertyChanged(nameof(MinimizedStatusText));
                    });
                });

                // Task.Run starts the export off the UI thread. OutDir is passed as a delegate so
                // the service can pick each email's folder, while OutMergedDir supplies the folder
                // for merged output.
                var result = await Task.Run(() => _exportService.ExportAsync(
                    targets, format, mode, OutDir, OutMergedDir(targets),
                    OutputSettings.NamingFormat, includeAttachments, progress, ct), ct);

                if (result.Success)
                {
                    // After a success, the counts are forced to the full target count, whatever
                    // the last progress message said.
                    BatchCompleted = targets.Count;
                    BatchRemaining = 0;
                    IncrementFreeConversions(targets);
                    _logs?.AddSuccess($"{targets.Count} email(s) → {format.DisplayName()}", result.OutputPath);
                    ShowSuccessToast($"✓  Exported {result.FileCount} file(s) as {format.DisplayName()}");

                    if (OutputSettings.OpenFolderAfterConversion && !string.IsNullOrEmpty(result.OutputPath))
                        OpenFolder(Directory.Exists(result.OutputPath) ? result.OutputPath : Path.GetDirectoryName(result.OutputPath));
                    return true;
                }

                // On failure, the written file count is taken as completed and the rest as failed.
                // Example: 40 targets and 25 files give 25 completed and 15 failed.
                BatchCompleted = Math.Min(result.FileCount, targets.Count);
                BatchFailed    = Math.Max(0, targets.Count - BatchCompleted);
                BatchRemaining = 0;
                BatchStatus    = $"[Failed] {format.DisplayName()}: {result.ErrorMessage}";
                MinimizedStatusText = BatchStatus;
                _logs?.AddFailure($"{targets.Count} email(s) → {format.DisplayName()}",
                    result.ErrorMessage ?? "The export could not be completed.");

                if (!IsConversionDialogVisible)
                    AppDialog.ShowError("Export failed:\n\n" + result.ErrorMessage, "Export Error");
                else
                    ShowInAppNotification($"Failed to export {format.DisplayName()}: {result.ErrorMessage}", false);
                return false;
            }
            catch (OperationCanceledException)
            {
                // A cancellation leaves the counters as the last progress report set them, and
                // returns false so the format is not marked Done.
                ShowCancelToast("Export cancelled");
                _logs?.AddInfo($"{format.DisplayName()} export cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                // An unexpected exception counts every target as failed, because the export cannot
                // tell which items were written.
                BatchFailed    = targets.Count;
                BatchRemaining = 0;
                BatchStatus    = $"[Error] {format.DisplayName()}: {ex.Message}";
                MinimizedStatusText = BatchStatus;
                _logs?.AddFailure($"{format.DisplayName()} export", ex.Message ?? "The export could not be completed.");

                if (!IsConversionDialogVisible)
                    AppDialog.ShowError("Unexpected error:\n\n" + ex.Message, "Error");
                else
                    ShowInAppNotification($"Error exporting {format.DisplayName()}: {ex.Message}", false);
                return false;
            }
            finally
            {
                // When an orchestrating caller started the run, it owns the running state and the
                // cancellation source, so teardown is left to it.
                if (ownsRun)
                {
                    // Only the owner tears down the running state, so a caller's multi-format run
                    // keeps its shared source and flag.
                    IsBatchRunning = false;
                    _batchCts?.Dispose();
                    _batchCts      = null;
                }
                // This is raised on every exit, because IsBatchRunning may have changed during the
                // call.
                CancelBatchCommand.RaiseCanExecuteChanged();
            }
        }

        // ── Batch conversion ─────────────────────────────────────────────────

        public async Task ConvertAllEmailsAsync(
            ConversionCheckpoint? resumeFrom = null,
            List<EmailItem>? emailsOverride = null)
        {
            // A fresh call made while a run is under way is refused. Calls carrying an email
            // override or a checkpoint come from an orchestrating run, or are resumes, and are
            // allowed through.
            if (IsBatchRunning && emailsOverride == null && resumeFrom == null)
            {
                AppDialog.ShowWarning("A batch conversion is already running.", "Busy");
                return;
            }

            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            var selectedMbox = EmailList.AllEmailsForBatch;
            // An override list is used as given. Otherwise the list's full batch set is copied, so
            // changes to the list during the run do not affect it.
            var emailsSource = emailsOverride ?? selectedMbox?.ToList();
            if (emailsSource == null || !emailsSource.Any())
            {
                ShowInAppNotification("No emails to convert. Load an MBOX file first.", false);
                return;
            }

            // Free quota: emails past the per-file limit can't be converted at all -
            // drop them and block the whole batch if any affected file is exhausted.
            if (LicenseEnforcement.IsEnabled && !IsLicensed)
            {
                // Trimming here drops the new emails beyond each file's allowance and logs how
                // many were skipped.
                var limited = LimitToFreeQuota(emailsSource, out int skippedCount);
                if (skippedCount > 0)
                {
                    _logs?.AddInfo($"Trial mode: converting up to 10 email(s) from each added MBOX file. {skippedCount} email(s) skipped. Upgrade to convert all.");
                }
                emailsSource = limited;
            }
            // The check runs on the trimmed list, in which each file's new indexes have already
            // been cut to fit its allowance.
            if (!CheckFreeQuota(emailsSource))
                return;

            // The folder the emails' own mailbox writes into, which need not be the current one.
            string outRoot = OutMergedDir(emailsSource);
            List<EmailItem> emailsToConvert;
            string? checkpointId;
            // When resuming, every email whose MessageIndex the checkpoint already records as
            // succeeded is left out, so only unfinished or failed emails are converted again.
            if (resumeFrom != null)
            {
                checkpointId = resumeFrom.Id;
                var done = new HashSet<int>(resumeFrom.Succeeded.Keys);
                emailsToConvert = emailsSource.Where(e => !done.Contains(e.MessageIndex)).ToList();
                BatchStatus = $"Resuming from checkpoint — {emailsToConvert.Count} emails remaining";
            }
            else
            {
                // A new checkpoint is keyed by the first email's source path, falling back to the
                // current MBOX path. It records the output root, the naming format and the full
                // email list, so a later resume can rebuild the run.
                checkpointId = _checkpoint?.Begin(
                    emailsSource.Select(GetSourcePath).FirstOrDefault() ?? _currentMboxPath,
                    outRoot,
                    OutputSettings.NamingFormat,
                    emailsSource);
                emailsToConvert = emailsSource;
            }

            if (_batchCts == null || _batchCts.IsCancellationRequested)
                _batchCts = new CancellationTokenSource();
            var ct = _batchCts.Token;

            // This uses the same ownership rule as the export path: only a call that found no run
            // under way clears the flag and disposes the source at the end.
            bool ownsRun      = !IsBatchRunning;
            IsBatchRunning    = true;
            BatchCompleted    = 0;
            BatchFailed       = 0;
            BatchTotal        = emailsToConvert.Count;
            BatchRemaining    = emailsToConvert.Count;
            BatchStatus       = $"Starting batch — {BatchTotal} emails…";
            MinimizedStatusText = BatchStatus;
            _logs?.AddInfo($"Batch started for {BatchTotal} email(s).");

            try
            {
                BatchStatus = $"Loading {BatchTotal} email bodies…";
                _logs?.AddInfo($"Preparing {BatchTotal} email(s) for conversion.");
                // Bodies are loaded for all emails before any PDF is made. A cancellation here
                // jumps straight to the suspended handler.
                await LoadBodiesAsync(emailsToConvert, ct);

                // Free quota was already enforced up front (a batch only runs when
                // every affected MBOX file still has allowance), so every conversion
                // here is within the limit — no per-email skipping.
                int parallelDegree = _pdfService?.ParallelDegree ?? 1;
                _logs?.AddInfo("Creating PDF files.");
                var semaphore = new SemaphoreSlim(parallelDegree, parallelDegree);
                // Select creates one task per email, and Task.WhenAll enumerates them, which
                // starts them all at once. The semaphore then holds all but parallelDegree of them
                // waiting.
                var tasks     = emailsToConvert.Select(async email =>
                {
                    // The wait sits before the try, so a cancellation thrown while waiting skips
                    // the finally block, and Release runs only for a slot that was actually taken.
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        PdfConversionResult result;
                        try
                        {
                            result = await _pdfService.ConvertEmailToPdfAsync(
                                email, OutDir(email), OutputSettings.NamingFormat, OutputSettings.SaveAttachments, ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { result = new PdfConversionResult { Success = false, EmailId = email.Id, ErrorMessage = ex.Message }; }

                        // All counter, quota, checkpoint and log updates go through the
                        // dispatcher, which serializes the increments coming from the parallel
                        // tasks.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (result.Success)
                            {
                                BatchCompleted++;
                                IncrementFreeConversions(email);
                                // The checkpoint records each outcome by MessageIndex. The resume
                                // path above reads back exactly these succeeded indexes.
                                _checkpoint?.MarkSuccess(checkpointId!, email.MessageIndex, result.PdfFilePath);
                                _logs?.AddSuccess(email.Subject, result.PdfFilePath);
                            }
                            else
                            {
                                BatchFailed++;
                                _checkpoint?.MarkFailed(checkpointId!, email.MessageIndex, result.ErrorMessage);
                                _logs?.AddFailure(DisplaySubject(email), "The PDF could not be created.");
                            }

                            var total = BatchCompleted + BatchFailed;
                            string subject = email.Subject?.TrimLength(55) ?? "(no subject)";
                            BatchStatus = $"[{total}/{BatchTotal}]  Converting PDF  ·  {subject}";
                            // The BatchCompleted and BatchFailed setters have already recomputed
                            // BatchRemaining. These calls refresh the derived text after the
                            // status change.
                            OnPropertyChanged(nameof(BatchRemaining));
                            OnPropertyChanged(nameof(MinimizedStatusText));
                            CancelBatchCommand.RaiseCanExecuteChanged();
                        });
                    }
                    catch (OperationCanceledException) { throw; }
                    finally { semaphore.Release(); }
                });

                // When the token is cancelled, the tasks still waiting throw, and WhenAll surfaces
                // an OperationCanceledException that is caught below.
                await Task.WhenAll(tasks);
                // The checkpoint is completed only when every task finishes. A cancelled run
                // leaves it open, which is what lets the saved progress be resumed.
                _checkpoint?.Complete(checkpointId!);

                string failSuffix = BatchFailed > 0 ? $"  •  {BatchFailed} failed" : string.Empty;
                ShowInAppNotification(
                    $"Batch complete — {BatchCompleted} converted{failSuffix}. Saved under: {outRoot}",
                    BatchFailed == 0);
                _logs?.AddInfo($"Batch done: {BatchCompleted} converted, {BatchFailed} failed.");

                // This flag is off during multi-mailbox runs, so the output root is then opened
                // only once, by ConvertCurrentEmailAsync.
                if (OutputSettings.OpenFolderAfterConversion)
                    OpenFolder(outRoot);
            }
            catch (OperationCanceledException)
            {
                BatchStatus = "Conversion suspended.";
                ShowCancelToast("Conversion suspended");
                _logs?.AddInfo($"Batch stopped after {BatchCompleted} of {BatchTotal} email(s). Progress was saved.");
            }
            catch (Exception)
            {
                // Other failures are only logged. The outer caller still marks the PDF format as
                // done unless no email at all succeeded in this group.
                _logs?.AddFailure("Batch conversion", "The batch could not be completed.");
            }
            finally
            {
                if (ownsRun)
                {
                    IsBatchRunning = false;
                    _batchCts?.Dispose();
                    _batchCts      = null;
                }
                CancelBatchCommand.RaiseCanExecuteChanged();
            }
        }

        private async Task ConvertMergedAsync(List<EmailItem> emailsToMerge)
        {
            if (!emailsToMerge.Any())
            {
                ShowInAppNotification("No emails to merge. Load an MBOX file first.", false);
                return;
            }

            // Page order in the merged PDF follows the email date, with MessageIndex breaking ties
            // between emails of equal date.
            emailsToMerge = emailsToMerge.OrderBy(e => e.Date).ThenBy(e => e.MessageIndex).ToList();

            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            // A merged PDF counts as one conversion against each distinct source
            // MBOX file it touches — block the whole merge if any of them is at
            // the free limit, since the output can't be split per file anyway.
            if (!CheckFreeQuota(emailsToMerge))
                return;

            if (_batchCts == null || _batchCts.IsCancellationRequested)
                _batchCts = new CancellationTokenSource();
            var ct = _batchCts.Token;

            bool ownsRun = !IsBatchRunning;
            IsBatchRunning = true;
            BatchCompleted = 0;
            BatchFailed = 0;
            BatchTotal = emailsToMerge.Count;
            BatchRemaining = emailsToMerge.Count;
            BatchStatus = $"Converting {BatchTotal} emails for merge…";
            MinimizedStatusText = BatchStatus;
            _logs?.AddInfo($"Preparing {BatchTotal} email(s) for one combined PDF.");

            try
            {
                // The helper returns the PDF bytes and the matching emails in input order,
                // skipping failures, so the two lists line up index by index.
                var (rawPdfList, convertedEmails) = await CollectRawBytesAsync(emailsToMerge, ct);

                // This early return still passes through the finally block, which clears the
                // running state when this method owns the run.
                if (!rawPdfList.Any())
                {
                    ShowInAppNotification("None of the selected emails could be converted.", false);
                    return;
                }

                BatchStatus = $"Merging {rawPdfList.Count} PDFs into one…";
                MinimizedStatusText = BatchStatus;
                _logs?.AddInfo("Combining the converted emails into one PDF.");
                // Merging runs on a worker thread. The token is passed to Task.Run, so a cancel
                // that arrives before the merge starts prevents it.
                byte[] merged = await Task.Run(() => _pdfService!.MergeAndWatermark(rawPdfList), ct);

                // Embed attachments into the merged PDF if attachments are enabled
                if (OutputSettings.SaveAttachments)
                {
                    // Only attachments of successfully converted emails that carry non-empty
                    // content are embedded. Emails whose pages were left out contribute no
                    // attachments.
                    var combinedAttachments = new List<EmailAttachment>();
                    foreach (var email in convertedEmails)
                    {
                        if (email?.Attachments != null)
                        {
                            foreach (var att in email.Attachments)
                            {
                                if (att?.ContentBytes != null && att.ContentBytes.Length > 0)
                                {
                                    combinedAttachments.Add(att);
                                }
                            }
                        }
                    }

                    if (combinedAttachments.Count > 0)
                    {
                        merged = await Task.Run(() => _pdfService!.EmbedAttachmentsInPdf(merged, combinedAttachments), ct);
                    }
                }

                string outDir   = OutMergedDir(emailsToMerge);
                Directory.CreateDirectory(outDir);

                string sourcePath = emailsToMerge.FirstOrDefault()?.SourceFilePath ?? _currentMboxPath ?? "";
                string sourceFileName = Path.GetFileNameWithoutExtension(sourcePath);
                // The name is built from the first email's source file, so "Inbox.mbox" yields
                // "Inbox_Merged_" followed by a yyyyMMdd_HHmmss timestamp and ".pdf".
                string fileName = $"{SafePathSegment(sourceFileName, "mbox")}_Merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                // If a file with this name already exists, a numbered variant is used instead of
                // overwriting it.
                string outPath  = GetUniquePath(Path.Combine(outDir, fileName));
                File.WriteAllBytes(outPath, merged);
                // The cleanup runs only after the new file is written. It deletes older merged
                // PDFs of the same mailbox in that folder, so only the newest remains.
                RemovePreviousMergedPdfExports(outDir, outPath);

                _logs?.AddSuccess($"Merged PDF ({rawPdfList.Count} emails)", outPath);
                string failSuffix = BatchFailed > 0 ? $"  •  {BatchFailed} failed" : string.Empty;
                ShowInAppNotification(
                    $"Merged {rawPdfList.Count} email(s) into one PDF{failSuffix}. Saved to: {outPath}",
                    BatchFailed == 0);

                if (OutputSettings.OpenFolderAfterConversion)
                    OpenFolder(outDir);
            }
            catch (OperationCanceledException)
            {
                BatchStatus = "Conversion suspended.";
                ShowCancelToast("Conversion suspended");
                _logs?.AddInfo($"Combined PDF creation stopped after {BatchCompleted} of {BatchTotal} email(s).");
            }
            catch (Exception)
            {
                _logs?.AddFailure("Combined PDF", "The combined PDF could not be completed.");
            }
            finally
            {
                if (ownsRun)
                {
                    IsBatchRunning = false;
                    _batchCts?.Dispose();
                    _batchCts      = null;
                }
                CancelBatchCommand.RaiseCanExecuteChanged();
            }
        }

        private async Task<(List<byte[]> rawPdfList, List<EmailItem> convertedEmails)> CollectRawBytesAsync(
            List<EmailItem> emails, CancellationToken ct)
        {
            // Missing bodies are loaded before conversion starts, because each email is converted
            // to raw PDF bytes from its current content.
            BatchStatus = "Loading email bodies for merge…";
            MinimizedStatusText = BatchStatus;
            await LoadBodiesAsync(emails, ct);

            int parallelDegree = _pdfService?.ParallelDegree ?? 1;
            var semaphore = new SemaphoreSlim(parallelDegree, parallelDegree);

            // Preserve order of successful conversions by storing results in an indexed array
            var resultSlots = new byte[emails.Count][];

            // The indexed Select overload gives each task its position, which is the slot it fills
            // on success.
            var tasks = emails.Select(async (email, i) =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    PdfConversionResult res;
                    try
                    {
                        res = await _pdfService!.ConvertEmailToRawBytesAsync(
                            email, OutputSettings.SaveAttachments, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { res = new PdfConversionResult { Success = false, EmailId = email.Id, ErrorMessage = ex.Message }; }

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // A result counts as converted only when it reports success and carries at
                        // least one byte. An empty PDF counts as a failure.
                        if (res.Success && res.PdfBytes is { Length: > 0 })
                        {
                            resultSlots[i] = res.PdfBytes;
                            BatchCompleted++;
                            // Quota is recorded per email on success, even though these emails end
                            // up in a single file.
                            IncrementFreeConversions(email);
                            _logs?.AddSuccess(email.Subject, "(merged into combined PDF)");
                        }
                        else
                        {
                            BatchFailed++;
                            _logs?.AddFailure(DisplaySubject(email), "This email could not be added to the combined PDF.");
                        }
                        BatchStatus = $"Converting {BatchCompleted + BatchFailed}/{BatchTotal}…";
                        BatchRemaining = Math.Max(0, BatchTotal - (BatchCompleted + BatchFailed));
                        MinimizedStatusText = BatchStatus;
                    });
                }
                catch (OperationCanceledException) { throw; }
                finally { semaphore.Release(); }
            });

            await Task.WhenAll(tasks);

            var rawPdfList = new List<byte[]>();
            var convertedEmails = new List<EmailItem>();
            // Compacting the slots in index order drops the failures while keeping the date order
            // set by ConvertMergedAsync.
            for (int i = 0; i < emails.Count; i++)
            {
                if (resultSlots[i] != null)
                {
                    rawPdfList.Add(resultSlots[i]);
                    convertedEmails.Add(emails[i]);
                }
            }

            return (rawPdfList, convertedEmails);
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static string DisplaySubject(EmailItem? email)
        {
            // Blank and null subjects both get a readable placeholder for logs and status lines.
            return string.IsNullOrWhiteSpace(email?.Subject) ? "Email without a subject" : email!.Subject!;
        }

        /// <summary>
        /// An email's own source file wins. Otherwise the current MBOX path is used, and null is
        /// returned when both are missing.
        /// </summary>
        private string? GetSourcePath(EmailItem email)
            => email?.SourceFilePath ?? _currentMboxPath;

        private async Task LoadBodiesAsync(IEnumerable<EmailItem> emails, CancellationToken ct)
        {
            // Without a usable output path, this returns without loading anything after the
            // warning is shown. Callers then convert with whatever content the emails already
            // have.
            if (!EnsureOutputPath())
                return;

            // Bodies are loaded in one parser batch per source file. Emails with no resolvable
            // source are skipped.
            foreach (var group in emails.GroupBy(GetSourcePath))
            {
                if (!string.IsNullOrEmpty(group.Key))
                    await _parser!.LoadBodyBatchAsync(group.Key!, group.ToList(), ct);
            }
        }

        private static string GetUniquePath(string path)
        {
            // A path that does not exist yet is returned unchanged, so numbering starts only on a
            // collision.
            if (!File.Exists(path))
                return path;

            string dir = Path.GetDirectoryName(path)!;
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            int counter = 1;
            // Counting starts at 1 and goes up until a name is free. Example: with "a.pdf" and "a
            // (1).pdf" present, the result is "a (2).pdf".
            while (true)
            {
                string candidate = Path.Combine(dir, $"{name} ({counter}){ext}");
                if (!File.Exists(candidate)) return candidate;
                counter++;
            }
        }

        private static void RemovePreviousMergedPdfExports(string directory, string currentPath)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return;

            // Full paths are compared so that the file just written is never deleted, however the
            // paths are spelled.
            string fullCurrent = Path.GetFullPath(currentPath);
            // Merged files are named "<mailbox>_Merged_<timestamp>.pdf": this mailbox's are matched.
            string name = Path.GetFileName(currentPath);
            // For a merged file named "Inbox_Merged_<timestamp>.pdf", the pattern becomes
            // "Inbox_Merged_*.pdf", which matches only that mailbox's merged exports in the top
            // folder.
            string pattern = name.Substring(0, name.LastIndexOf("_Merged_", StringComparison.Ordinal) + "_Merged_".Length) + "*.pdf";
            foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
            {
                if (!string.Equals(Path.GetFullPath(file), fullCurrent, StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
            }
        }

        private bool EnsureOutputPath()
        {
            // An empty or blank path stops the operation with a prompt to choose a folder.
            if (string.IsNullOrWhiteSpace(OutputSettings.SavePath))
            {
                _logs?.AddInfo("Conversion is waiting for an output folder to be selected.");
                AppDialog.ShowWarning("Select an output path before converting. Click Browse and choose the destination folder.", "Output Path Required");
                return false;
            }

            try
            {
                // The trimmed path is made absolute and created if missing, and the normalized
                // form is written back so later path building uses it.
                string full = Path.GetFullPath(OutputSettings.SavePath.Trim());
                Directory.CreateDirectory(full);
                OutputSettings.SavePath = full;
                return true;
            }
            catch (Exception ex)
            {
                _logs?.AddFailure("Output folder", "The selected output folder is not available.");
                AppDialog.ShowError("The output path is not usable.\n\n" + ex.Message, "Invalid Output Path");
                return false;
            }
        }

        /// <summary>
        /// Builds the mailbox subfolder for the current MBOX path, using "mbox" as the segment when
        /// the path is missing or yields an empty name.
        /// </summary>
        private string OutRoot() => Path.Combine(
            OutputSettings.SavePath, "Mbox converter",
            SafePathSegment(Path.GetFileNameWithoutExtension(_currentMboxPath ?? ""), "mbox"));

        /// <summary>
        /// Each email goes to the subfolder named after its own source file, so one run over
        /// several mailboxes writes into separate folders. Example: source "Work.mbox" gives
        /// "&lt;SavePath&gt;\Mbox converter\Work".
        /// </summary>
        private string OutDir(EmailItem e)
        {
            string sourcePath = GetSourcePath(e) ?? _currentMboxPath ?? "";
            return Path.Combine(
                OutputSettings.SavePath, "Mbox converter",
                SafePathSegment(Path.GetFileNameWithoutExtension(sourcePath), "mbox"));
        }

        private string OutMergedDir(IEnumerable<EmailItem>? emails)
        {
            // Only the first distinct non-empty source decides the folder, so a merged output
            // spanning several files lands under the first one's name.
            var sources = emails?.Select(GetSourcePath).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (sources?.Count > 0)
                return Path.Combine(OutputSettings.SavePath, "Mbox converter", SafePathSegment(Path.GetFileNameWithoutExtension(sources[0]), "mbox"));
            return Path.Combine(OutputSettings.SavePath, "Mbox converter", SafePathSegment(Path.GetFileNameWithoutExtension(_currentMboxPath ?? ""), "mbox"));
        }

        private static string SafePathSegment(string? name, string fallback)
        {
            // A null or blank name returns the fallback before any character replacement takes
            // place.
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            var bad  = Path.GetInvalidFileNameChars();
            // Control characters, invalid file-name characters and both slashes become '_'.
            // Leading and trailing '_', '.' and spaces are then removed. Example: " my/box. "
            // gives "my_box". An empty result falls back to `fallback`.
            string clean = new string(name.Trim().Select(c => c < 32 || bad.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
            clean = clean.Trim('_', '.', ' ');
            return string.IsNullOrWhiteSpace(clean) ? fallback : clean;
        }

        private bool NeedsEmailContentForConversion(EmailItem email)
        {
            // Content is needed when the body is missing, or when attachments are to be saved and
            // the email reports attachments that have not been read yet.
            return email != null && (
                !email.IsBodyLoaded ||
                (OutputSettings.SaveAttachments && email.HasAttachments &&
                 (email.Attachments == null || email.Attachments.Count == 0)));
        }

        private static bool NeedsAttachmentLoadForPreview(EmailItem email)
        {
            // This is the same attachment test without the SaveAttachments condition, because the
            // preview always shows attachments.
            return email != null
                && email.HasAttachments
                && (email.Attachments == null || email.Attachments.Count == 0);
        }

        private void UpdateNavigationState()
        {
            // The preview's buttons mirror the list's position, and are refreshed after every
            // navigation and selection.
            EmailPreview.CanNavigatePrevious = EmailList.CanNavigatePrevious;
            EmailPreview.CanNavigateNext = EmailList.CanNavigateNext;
        }

        private void ShowDllMissingMessage()
        {
            // The failure is logged and a modal warning is shown, because without the PDF
            // component no PDF conversion can proceed.
            _logs?.AddFailure("PDF conversion", "The PDF component required by the application is unavailable.");
            AppDialog.ShowWarning(
                "libwkhtmltox.dll not found.\n\n" +
                "Run  Download-NativeDeps.ps1  in the project folder, or\n" +
                "place libwkhtmltox.dll (64-bit) next to MboxToPDF.exe.",
                "Native DLL Missing");
        }

        private static void OpenFolder(string folder)
        {
            // Missing or blank folders are ignored silently, so a deleted output folder does not
            // raise an error.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            // UseShellExecute lets the operating system shell open the folder. A failure is shown
            // as a warning and does not affect the conversion result.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); }
            catch (Exception ex) { AppDialog.ShowWarning("The output folder could not be opened.\n\n" + ex.Message, "Open Folder"); }
        }
    }
}
