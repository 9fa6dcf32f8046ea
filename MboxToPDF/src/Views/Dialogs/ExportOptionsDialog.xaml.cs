/*
 * Lets the user pick one or more export formats and an export mode in a modal window. The
 * constructor seeds one checkbox per format and a mode radio button from the caller's defaults. It
 * then keeps a select-all box in step with the format boxes through a shared suppression flag.
 * Convert refuses an empty selection; otherwise it copies the checked formats and mode into the
 * public properties and closes with DialogResult true. PickFormats runs the whole exchange on the
 * UI thread and returns the outcome through out parameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Dialogs
{
    /// <summary>
    /// Format picker: a checkbox card with Convert/Cancel.
    /// </summary>
    public partial class ExportOptionsDialog : Window
    {
        /// <summary>
        /// Maps each export format to its checkbox and drives seeding, reading and select-all, so a
        /// format needs an entry here to take part in any of them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ExportFormat, System.Windows.Controls.CheckBox> _formatBoxes;
        /// <summary>
        /// Set while code is changing checkboxes itself, so the Checked/Unchecked events this
        /// raises do not start another round of syncing.
        /// </summary>
        private bool _suppressSelectAllSync;

        /// <summary>True when the user clicked Convert.</summary>
        public bool Confirmed { get; private set; }

        /// <summary>Chosen formats (only valid when <c>Confirmed</c>).</summary>
        public List<ExportFormat> SelectedFormats { get; private set; } = new List<ExportFormat> { ExportFormat.Pdf };

        /// <summary>Chosen export mode (only valid when <c>Confirmed</c>).</summary>
        public ExportMode SelectedMode { get; private set; } = ExportMode.OnePerEmail;

        public ExportOptionsDialog(IEnumerable<ExportFormat> defaultFormats, ExportMode defaultMode,
            string scopeSummary = null)
        {
            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(scopeSummary))
            {
                TxtScopeSummary.Text = scopeSummary;
                TxtScopeSummary.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                TxtScopeSummary.Visibility = System.Windows.Visibility.Collapsed;
            }

            _formatBoxes = new System.Collections.Generic.Dictionary<ExportFormat, System.Windows.Controls.CheckBox>
            {
                { ExportFormat.Pdf, CbPdf },
                { ExportFormat.Pst, CbPst },
                { ExportFormat.Msg, CbMsg },
                { ExportFormat.Csv, CbCsv },
                { ExportFormat.Excel, CbExcel },
                { ExportFormat.Html, CbHtml },
                { ExportFormat.Txt, CbTxt },
                { ExportFormat.Eml, CbEml },
                { ExportFormat.Emlx, CbEmlx },
                { ExportFormat.VCard, CbVCard }
            };

            SetCheckedFormats(defaultFormats);
            SetCheckedMode(defaultMode);
            // Runs once after seeding because the per-box handlers are attached only afterwards;
            // for example, defaults naming all ten formats leave select-all checked.
            SyncSelectAllState();

            foreach (System.Windows.Controls.CheckBox cb in _formatBoxes.Values)
            {
                cb.Checked += (_, __) => SyncSelectAllState();
                cb.Unchecked += (_, __) => SyncSelectAllState();
            }

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    Close();
            };

            MouseLeftButtonDown += (_, e) =>
            {
                // Dismiss only when the click lands outside the card.
                var pos = e.GetPosition(DialogCard);
                // Coordinates are relative to DialogCard: a click 10 px left of it gives X = -10
                // and cancels, while any point within 0..ActualWidth and 0..ActualHeight keeps the
                // dialog open.
                if (pos.X < 0 || pos.Y < 0 || pos.X > DialogCard.ActualWidth || pos.Y > DialogCard.ActualHeight)
                    CancelButton_Click(this, null);
            };
        }

        private void SetCheckedFormats(IEnumerable<ExportFormat> formats)
        {
            // A null list falls back to PDF, and an empty one gets PDF added, so at least one box
            // starts checked. Duplicates collapse in the set, and formats without a checkbox are
            // ignored; for example, {Csv, Csv} checks only CbCsv.
            var set = new System.Collections.Generic.HashSet<ExportFormat>(formats ?? new[] { ExportFormat.Pdf });
            if (set.Count == 0)
                set.Add(ExportFormat.Pdf);

            foreach (System.Collections.Generic.KeyValuePair<ExportFormat, System.Windows.Controls.CheckBox> kv in _formatBoxes)
                kv.Value.IsChecked = set.Contains(kv.Key);
        }

        private void SetCheckedMode(ExportMode mode)
        {
            if (mode == ExportMode.SingleMergedFile)
                RbMerge.IsChecked = true;
            else
                RbOnePerEmail.IsChecked = true;
        }

        private List<ExportFormat> ReadSelectedFormats()
        {
            return _formatBoxes
                .Where(p => p.Value.IsChecked == true)
                .Select(p => p.Key)
                .ToList();
        }

        private ExportMode ReadSelectedMode()
        {
            if (RbMerge.IsChecked == true)
                return ExportMode.SingleMergedFile;
            return ExportMode.OnePerEmail;
        }

        private void SyncSelectAllState()
        {
            if (_suppressSelectAllSync)
                return;

            // Setting CbSelectAll raises its own Checked or Unchecked event. SelectAll_Checked and
            // SelectAll_Unchecked see the flag and return, so unchecking one format (which turns
            // select-all off) does not clear every other format.
            _suppressSelectAllSync = true;
            CbSelectAll.IsChecked = _formatBoxes.Values.All(b => b.IsChecked == true);
            _suppressSelectAllSync = false;
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAllSync)
                return;

            // Each box set here fires SyncSelectAllState, which returns early because of the flag;
            // the select-all box already shows the state being applied, so the loop needs no
            // resync afterwards.
            _suppressSelectAllSync = true;
            foreach (System.Windows.Controls.CheckBox b in _formatBoxes.Values)
                b.IsChecked = true;
            _suppressSelectAllSync = false;
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAllSync)
                return;

            _suppressSelectAllSync = true;
            foreach (System.Windows.Controls.CheckBox b in _formatBoxes.Values)
                b.IsChecked = false;
            _suppressSelectAllSync = false;
        }

        private void ConvertButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = ReadSelectedFormats();
            if (selected.Count == 0)
            {
                AppDialog.ShowInfo("Pick at least one output format.", "No Format Selected");
                return;
            }

            // The results are written only on this path, so SelectedFormats and SelectedMode keep
            // their initial values (PDF, one per email) whenever Confirmed is false.
            SelectedFormats = selected;
            SelectedMode = ReadSelectedMode();
            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButton_Click(sender, e);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Show the dialog on the UI thread and return the user's format + mode choice.
        /// </summary>
        public static bool PickFormats(IEnumerable<ExportFormat> defaultFormats, ExportMode defaultMode,
            out List<ExportFormat> selectedFormats, out ExportMode selectedMode, string scopeSummary = null)
        {
            // Copies the defaults into a list, or uses PDF alone when they are null; these values
            // come back unchanged if the user does not confirm.
            List<ExportFormat> formats = defaultFormats?.ToList() ?? new List<ExportFormat> { ExportFormat.Pdf };
            ExportMode mode = defaultMode;
            bool confirmed = false;

            // Invoke blocks until the delegate finishes, and ShowDialog inside it blocks until the
            // dialog closes, so the locals are final when read below. When called on the UI
            // thread, Invoke runs the delegate inline.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new ExportOptionsDialog(formats, defaultMode, scopeSummary);
                dlg.Owner = System.Windows.Application.Current.MainWindow;
                dlg.ShowDialog();

                if (dlg.Confirmed)
                {
                    formats = dlg.SelectedFormats;
                    mode = dlg.SelectedMode;
                    confirmed = true;
                }
            });

            selectedFormats = formats;
            selectedMode = mode;
            return confirmed;
        }
    }
}
