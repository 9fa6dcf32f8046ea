/*
 * Backs the preview pane for one email: it holds the selected email, which of four tabs is shown,
 * an optional attachment preview, and the PDF that a conversion produced for that email. A caller
 * first passes the email to LoadEmail. This clears any earlier PDF and deletes any temp print
 * file. The caller may then hand over the conversion output with SetPdfResult, and that is what
 * enables Download and Print. The Previous and Next commands only raise events, and the owner
 * keeps CanNavigatePrevious and CanNavigateNext in step with its own list. Attachment actions go
 * through one AttachmentPreviewService instance, and failures from file, shell and clipboard calls
 * are shown as warning dialogs.
 */
using Microsoft.Win32;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.Views.Dialogs;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace MboxToPDF.ViewModels
{
    public class EmailPreviewViewModel : ViewModelBase
    {
        private EmailItem _currentEmail;
        private int _selectedTabIndex;
        private bool _isLoadingBody;
        private AttachmentPreviewResult _attachmentPreview;
        /// <summary>
        /// A conversion result can arrive as a file path, as bytes, or as both; HasPdf counts
        /// either one.
        /// </summary>
        private string _currentPdfPath;
        private byte[] _currentPdfBytes;
        /// <summary>
        /// ExecutePrint writes this temp copy when only bytes exist. It is kept until the next
        /// print or the next email, so the shell's print handler can still read it after
        /// Process.Start has returned.
        /// </summary>
        private string _printTempPdfPath;
        private bool _canNavigatePrevious;
        private bool _canNavigateNext;
        private readonly AttachmentPreviewService _attachmentPreviewService = new AttachmentPreviewService();

        public EmailItem CurrentEmail
        {
            get => _currentEmail;
            set
            {
                // ClearPdfState runs on every assignment, even when the same email is assigned
                // again, so a PDF result must be set after the email and never before it.
                SetProperty(ref _currentEmail, value);
                OnPropertyChanged(nameof(HasEmail));
                ClearPdfState(); // reset Download/Print for the new conversion
            }
        }

        /// <summary>Active tab inside the preview: 0 Preview, 1 Headers, 2 Attachments, 3 Hash.</summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // The four Is…Tab flags are computed from the index, so each must be announced
                // here or bound views keep showing the old tab.
                SetProperty(ref _selectedTabIndex, value);
                OnPropertyChanged(nameof(IsPreviewTab));
                OnPropertyChanged(nameof(IsHeadersTab));
                OnPropertyChanged(nameof(IsAttachmentsTab));
                OnPropertyChanged(nameof(IsHashTab));
            }
        }

        public bool IsLoadingBody
        {
            get => _isLoadingBody;
            set => SetProperty(ref _isLoadingBody, value);
        }

        public bool HasEmail => CurrentEmail != null;

        public bool IsPreviewTab => SelectedTabIndex == 0;
        public bool IsHeadersTab => SelectedTabIndex == 1;
        public bool IsAttachmentsTab => SelectedTabIndex == 2;
        public bool IsHashTab => SelectedTabIndex == 3;

        public bool HasAttachmentPreview => AttachmentPreview != null;

        public AttachmentPreviewResult AttachmentPreview
        {
            get => _attachmentPreview;
            set
            {
                SetProperty(ref _attachmentPreview, value);
                OnPropertyChanged(nameof(HasAttachmentPreview));
                CloseAttachmentPreviewCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// An empty byte array with no path counts as no PDF. This is the CanExecute of both
        /// DownloadCommand and PrintCommand, so every write to the two fields is followed by
        /// RaiseCanExecuteChanged.
        /// </summary>
        private bool HasPdf =>
            !string.IsNullOrEmpty(_currentPdfPath) ||
            (_currentPdfBytes != null && _currentPdfBytes.Length > 0);

        /// <summary>True while there is an email before the current one in the list.</summary>
        public bool CanNavigatePrevious
        {
            get => _canNavigatePrevious;
            // The command's CanExecute reads this flag, so it must be re-queried each time the
            // owner changes the value.
            set { SetProperty(ref _canNavigatePrevious, value); PreviousEmailCommand.RaiseCanExecuteChanged(); }
        }

        /// <summary>True while there is an email after the current one in the list.</summary>
        public bool CanNavigateNext
        {
            get => _canNavigateNext;
            set { SetProperty(ref _canNavigateNext, value); NextEmailCommand.RaiseCanExecuteChanged(); }
        }

        /// <summary>Raised when the user requests the previous email.</summary>
        public event Action PreviousRequested;

        /// <summary>Raised when the user requests the next email.</summary>
        public event Action NextRequested;

        /// <summary>
        /// Falls back to an empty sequence so that a binding never gets null when no email is
        /// loaded; LoadEmail announces the change because this property is computed.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> RawHeaders => CurrentEmail?.RawHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>();

        public RelayCommand ShowPreviewTabCommand { get; }
        public RelayCommand ShowHeadersTabCommand { get; }
        public RelayCommand ShowAttachmentsTabCommand { get; }
        public RelayCommand ShowHashTabCommand { get; }
        public RelayCommand PreviousEmailCommand { get; }
        public RelayCommand NextEmailCommand { get; }
        public RelayCommand DownloadCommand { get; }
        public RelayCommand PrintCommand { get; }
        public RelayCommand StarEmailCommand { get; }
        public RelayCommand PreviewAttachmentCommand { get; }
        public RelayCommand OpenAttachmentCommand { get; }
        public RelayCommand SaveAttachmentCommand { get; }
        public RelayCommand CloseAttachmentPreviewCommand { get; }
        public RelayCommand CopyHashCommand { get; }
        public RelayCommand MoreActionsCommand { get; }

        public EmailPreviewViewModel()
        {
            ShowPreviewTabCommand = new RelayCommand(() => SelectedTabIndex = 0);
            ShowHeadersTabCommand = new RelayCommand(() => SelectedTabIndex = 1);
            ShowAttachmentsTabCommand = new RelayCommand(() => SelectedTabIndex = 2);
            ShowHashTabCommand = new RelayCommand(() => SelectedTabIndex = 3);
            // These commands do no navigation themselves; a subscriber to the event chooses the
            // neighbouring email and calls LoadEmail again.
            PreviousEmailCommand = new RelayCommand(() => PreviousRequested?.Invoke(), () => CanNavigatePrevious);
            NextEmailCommand = new RelayCommand(() => NextRequested?.Invoke(), () => CanNavigateNext);
            DownloadCommand = new RelayCommand(ExecuteDownload, () => HasPdf);
            PrintCommand = new RelayCommand(ExecutePrint, () => HasPdf);
            StarEmailCommand = new RelayCommand(() =>
            {
                if (CurrentEmail != null)
                    CurrentEmail.IsStarred = !CurrentEmail.IsStarred;
            }, () => HasEmail);
            // The three attachment commands take the attachment as the command parameter and stay
            // disabled for any other parameter type, including null.
            PreviewAttachmentCommand = new RelayCommand(p => PreviewAttachment(p as EmailAttachment), p => p is EmailAttachment);
            OpenAttachmentCommand = new RelayCommand(p => OpenAttachment(p as EmailAttachment), p => p is EmailAttachment);
            SaveAttachmentCommand = new RelayCommand(p => SaveAttachment(p as EmailAttachment), p => p is EmailAttachment);
            CloseAttachmentPreviewCommand = new RelayCommand(() => AttachmentPreview = null, () => HasAttachmentPreview);
            // Enabled only for an EmailHashValue with a non-blank Value, which matches the guard
            // inside CopyHash.
            CopyHashCommand = new RelayCommand(p => CopyHash(p as EmailHashValue), p => p is EmailHashValue h && !string.IsNullOrWhiteSpace(h.Value));
            MoreActionsCommand = new RelayCommand(() => { }, () => HasEmail);
        }

        /// <summary>
        /// Puts the view back on the Preview tab for each new email. RawHeaders is raised by hand
        /// because it derives from CurrentEmail and its setter does not raise it.
        /// </summary>
        public void LoadEmail(EmailItem email)
        {
            CurrentEmail = email;
            SelectedTabIndex = 0;
            AttachmentPreview = null;
            OnPropertyChanged(nameof(RawHeaders));
        }

        /// <summary>Store the conversion output so Download/Print act on the same data.</summary>
        public void SetPdfResult(PdfConversionResult result)
        {
            // A null or failed result leaves the state as it was. Right after LoadEmail that state
            // is empty, so Download and Print stay disabled.
            if (result == null || !result.Success) return;
            _currentPdfPath = result.PdfFilePath;
            _currentPdfBytes = result.PdfBytes;
            DownloadCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Forgets the previous PDF and deletes the temp print copy. If the delete fails, the path
        /// is dropped anyway, and no exception leaves this method.
        /// </summary>
        private void ClearPdfState()
        {
            AttachmentPreview = null;
            if (!string.IsNullOrEmpty(_printTempPdfPath))
            {
                try { if (File.Exists(_printTempPdfPath)) File.Delete(_printTempPdfPath); }
                catch { /* ignore */ }
                _printTempPdfPath = null;
            }
            _currentPdfPath = null;
            _currentPdfBytes = null;
            DownloadCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
        }

        private void ExecuteDownload()
        {
            // Repeats the CanExecute check because Execute can also be reached without it.
            if (!HasPdf) return;

            var dialog = new SaveFileDialog
            {
                Title = "Save PDF",
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = Path.GetFileName(_currentPdfPath ?? "email.pdf")
            };

            if (dialog.ShowDialog() != true) return;

            // If the user picked a different location, copy the converted PDF there: its bytes,
            // or the file on disk when the result carries only a path.
            try
            {
                // The comparison ignores case, as Windows paths do. If the user picks the
                // converted file itself, nothing is written and the file is only opened. Bytes
                // take precedence over copying from disk.
                if (!string.Equals(dialog.FileName, _currentPdfPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (_currentPdfBytes != null) File.WriteAllBytes(dialog.FileName, _currentPdfBytes);
                    else File.Copy(_currentPdfPath, dialog.FileName, true);
                }
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning($"Could not save the PDF:\n\n{ex.Message}", "Save PDF");
                return;
            }

            // Reached only after a successful write or a skipped copy. Exceptions from
            // Process.Start inside OpenFile are not caught here.
            OpenFile(dialog.FileName);
        }

        private void ExecutePrint()
        {
            if (!HasPdf) return;

            // An existing file on disk is preferred. A path whose file has since been deleted
            // falls through to the byte copy.
            string printPath = !string.IsNullOrEmpty(_currentPdfPath) && File.Exists(_currentPdfPath)
                ? _currentPdfPath
                : null;

            if (printPath == null && _currentPdfBytes != null && _currentPdfBytes.Length > 0)
            {
                // Removes the earlier temp copy first, so each view model keeps at most one print
                // file in the temp folder.
                if (!string.IsNullOrEmpty(_printTempPdfPath))
                {
                    try { if (File.Exists(_printTempPdfPath)) File.Delete(_printTempPdfPath); }
                    catch { /* ignore */ }
                    _printTempPdfPath = null;
                }

                try
                {
                    // A GUID in "N" form gives 32 hex digits with no dashes, so repeated prints
                    // never collide on a name.
                    _printTempPdfPath = Path.Combine(Path.GetTempPath(), "MboxToPDF-print-" + Guid.NewGuid().ToString("N") + ".pdf");
                    File.WriteAllBytes(_printTempPdfPath, _currentPdfBytes);
                    printPath = _printTempPdfPath;
                }
                catch
                {
                    // A failed write leaves printPath null, so the "Nothing to print" warning
                    // below reports it.
                    printPath = null;
                }
            }

            if (string.IsNullOrEmpty(printPath))
            {
                AppDialog.ShowWarning("Nothing to print. Convert again or save the PDF first.", "Print");
                return;
            }

            try
            {
                // With UseShellExecute and the "print" verb, the shell runs the print action
                // registered for .pdf. Process.Start throws when there is no such action or the
                // launch fails.
                var psi = new ProcessStartInfo
                {
                    FileName = printPath,
                    Verb = "print",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // As a fallback, the PDF is opened so the user can print it by hand. If opening
                // also fails, that failure is swallowed and the same info message is still shown.
                try { OpenFile(printPath); }
                catch { /* already reported */ }

                AppDialog.ShowInfo(
                    $"Direct print failed ({ex.Message}). The PDF was opened — use Ctrl+P there.",
                    "Print");
            }
        }

        /// <summary>
        /// A missing file is skipped silently. Exceptions from Process.Start reach the caller.
        /// </summary>
        private static void OpenFile(string path)
        {
            if (!File.Exists(path)) return;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private static void ShowInFolder(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                // Explorer's /select switch opens the containing folder with the file highlighted.
                // The quotes keep paths with spaces together.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch { /* saving succeeded; showing the folder is optional */ }
        }

        private void PreviewAttachment(EmailAttachment attachment)
        {
            if (attachment == null) return;
            try
            {
                // The preview shows on the Attachments tab, so the view switches there only after
                // CreatePreview succeeds. On failure the previous preview stays.
                AttachmentPreview = _attachmentPreviewService.CreatePreview(attachment);
                SelectedTabIndex = 2;
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not preview this attachment:\n\n{ex.Message}",
                    "Attachment Preview");
            }
        }

        private void OpenAttachment(EmailAttachment attachment)
        {
            if (attachment == null) return;
            try
            {
                _attachmentPreviewService.OpenWithDefaultApp(attachment);
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not open this attachment:\n\n{ex.Message}",
                    "Open Attachment");
            }
        }

        private void SaveAttachment(EmailAttachment attachment)
        {
            if (attachment == null) return;
            var dialog = new SaveFileDialog
            {
                Title = "Save Attachment",
                Filter = "All Files (*.*)|*.*",
                FileName = attachment.FileName ?? "attachment"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                _attachmentPreviewService.SaveToFile(attachment, dialog.FileName);
                // Runs only after SaveToFile returned without throwing.
                ShowInFolder(dialog.FileName);
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not save this attachment:\n\n{ex.Message}",
                    "Save Attachment");
            }
        }

        private static void CopyHash(EmailHashValue hash)
        {
            if (hash == null || string.IsNullOrWhiteSpace(hash.Value)) return;
            try
            {
                // Clipboard.SetText can throw when the clipboard cannot be opened, for example
                // while another process holds it.
                System.Windows.Clipboard.SetText(hash.Value);
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning($"Could not copy the hash value:\n\n{ex.Message}", "Copy Hash");
            }
        }
    }
}
