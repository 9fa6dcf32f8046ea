/*
 * Keeps the in-memory conversion log for the logs page, newest entry first, with counts of all,
 * successful and failed entries and a filter by level. Entries arrive through AddEntry or its
 * three helpers. Each addition or clear rebuilds the filtered list, re-announces the counts and
 * re-evaluates the Clear and Export commands. Export writes every entry, whatever the filter, to a
 * timestamped text file under the user's application data folder, and then logs the export itself
 * as an info entry.
 */
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace MboxToPDF.ViewModels
{
    public class LogsViewModel : ViewModelBase
    {
        /// <summary>
        /// The master list is kept newest first. FilteredEntries is a separate copy that is rebuilt
        /// each time, not a live view of this list.
        /// </summary>
        private ObservableCollection<LogEntry> _allEntries = new ObservableCollection<LogEntry>();
        private ObservableCollection<LogEntry> _filtered = new ObservableCollection<LogEntry>();

        public ObservableCollection<LogEntry> FilteredEntries
        {
            get => _filtered;
            private set => SetProperty(ref _filtered, value);
        }

        /// <summary>
        /// Counts are recomputed on each read and cannot announce themselves. Info entries count
        /// only in TotalCount, so the total can exceed SuccessCount plus FailedCount.
        /// </summary>
        public int TotalCount => _allEntries.Count;
        public int SuccessCount => _allEntries.Count(e => e.Level == LogLevel.Success);
        public int FailedCount => _allEntries.Count(e => e.Level == LogLevel.Failed);

        private string _filterLevel = "All";
        public string FilterLevel
        {
            get => _filterLevel;
            // ApplyFilter runs even when the same level is set again.
            set { SetProperty(ref _filterLevel, value); ApplyFilter(); }
        }

        public RelayCommand ClearLogsCommand { get; }
        public RelayCommand ExportLogsCommand { get; }

        public RelayCommand ShowAllCommand { get; }
        public RelayCommand ShowSuccessCommand { get; }
        public RelayCommand ShowFailedCommand { get; }
        /// <summary>
        /// Computed from the field; ApplyFilter raises their change notifications.
        /// </summary>
        public bool IsFilterAll => _filterLevel == "All";
        public bool IsFilterSuccess => _filterLevel == "Success";
        public bool IsFilterFailed => _filterLevel == "Failed";

        public LogsViewModel()
        {
            // Clear and Export stay disabled while the log is empty.
            ClearLogsCommand = new RelayCommand(ClearLogs, () => _allEntries.Count > 0);
            ExportLogsCommand = new RelayCommand(ExportLogs, () => _allEntries.Count > 0);
            ShowAllCommand = new RelayCommand(() => FilterLevel = "All");
            ShowSuccessCommand = new RelayCommand(() => FilterLevel = "Success");
            ShowFailedCommand = new RelayCommand(() => FilterLevel = "Failed");
        }

        public void AddEntry(LogEntry entry)
        {
            // Inserting at index 0 keeps the newest entry first, both on screen and in an export.
            _allEntries.Insert(0, entry);
            ApplyFilter();
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(SuccessCount));
            OnPropertyChanged(nameof(FailedCount));
            ClearLogsCommand.RaiseCanExecuteChanged();
            ExportLogsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Keeps the output path on the entry as well as in the readable Details text.
        /// </summary>
        public void AddSuccess(string subject, string outputPath)
        {
            AddEntry(new LogEntry
            {
                Level = LogLevel.Success,
                Subject = subject,
                Details = "Saved to: " + outputPath,
                OutputPath = outputPath
            });
        }

        /// <summary>
        /// Failure entries carry the error text as Details and have no OutputPath.
        /// </summary>
        public void AddFailure(string subject, string error)
        {
            AddEntry(new LogEntry
            {
                Level = LogLevel.Failed,
                Subject = subject,
                Details = error
            });
        }

        /// <summary>
        /// Details is empty, so an export writes no detail line for this entry.
        /// </summary>
        public void AddInfo(string message)
        {
            AddEntry(new LogEntry
            {
                Level = LogLevel.Info,
                Subject = message,
                Details = string.Empty
            });
        }

        private void ClearLogs()
        {
            _allEntries.Clear();
            ApplyFilter();
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(SuccessCount));
            OnPropertyChanged(nameof(FailedCount));
            ClearLogsCommand.RaiseCanExecuteChanged();
            ExportLogsCommand.RaiseCanExecuteChanged();
        }

        private void ExportLogs()
        {
            var sb = new StringBuilder();
            sb.AppendLine("MBOX to PDF Converter — Conversion Log");
            sb.AppendLine($"Exported: {DateTime.Now:dd-MM-yyyy HH:mm:ss}");
            sb.AppendLine(new string('-', 60));
            foreach (var entry in _allEntries)
            {
                // Each entry becomes one line, with an indented arrow line for its details when
                // they are non-empty.
                sb.AppendLine("[" + entry.DateDisplay + " " + entry.TimeDisplay + "] [" + entry.LevelDisplay + "] " + entry.Subject);
                if (!string.IsNullOrEmpty(entry.Details))
                    sb.AppendLine("  → " + entry.Details);
            }

            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MboxToPDF");
                Directory.CreateDirectory(dir);
                // The name comes from the local time to the second. Two exports within the same
                // second get the same name, and File.WriteAllText overwrites the earlier file.
                var path = Path.Combine(dir, $"conversion_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                // This entry is added after the text is built, so it does not appear in the file
                // it describes; it is included in the next export.
                AddEntry(new LogEntry
                {
                    Level = LogLevel.Info,
                    Subject = "Log exported",
                    Details = "Saved to: " + path,
                    OutputPath = path
                });
            }
            catch (Exception ex)
            {
                // A failed export shows an error dialog and adds no log entry.
                Views.Dialogs.AppDialog.ShowError("The log could not be exported.\n\n" + ex.Message, "Export Logs");
            }
        }

        private void ApplyFilter()
        {
            IEnumerable<LogEntry> filtered;
            // Any level string other than "Success" or "Failed" falls to the default and shows
            // everything. Info entries appear only under that default.
            switch (_filterLevel)
            {
                case "Success":
                    filtered = _allEntries.Where(e => e.Level == LogLevel.Success);
                    break;
                case "Failed":
                    filtered = _allEntries.Where(e => e.Level == LogLevel.Failed);
                    break;
                default:
                    filtered = _allEntries.AsEnumerable();
                    break;
            }
            // The whole collection is replaced instead of edited in place, so views rebind through
            // the FilteredEntries change notification.
            FilteredEntries = new ObservableCollection<LogEntry>(filtered);
            OnPropertyChanged(nameof(IsFilterAll));
            OnPropertyChanged(nameof(IsFilterSuccess));
            OnPropertyChanged(nameof(IsFilterFailed));
        }
    }
}
