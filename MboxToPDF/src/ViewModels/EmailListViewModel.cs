using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Returns "" for null. Strings longer than max keep max characters plus an ellipsis, so
        /// the result can be max+1 characters long: "abcdef" with max 3 becomes "abc…".
        /// </summary>
        public static string TrimLength(this string s, int max) =>
            s is null ? "" :
            s.Length <= max ? s :
            s.Substring(0, max) + "…";
    }

    public class EmailListViewModel : ViewModelBase
    {
        private List<EmailItem> _allEmails     = new();
        private List<EmailItem> _filteredOrdered = new();
        private ObservableCollection<EmailItem> _displayedEmails = new();
        private ObservableCollection<PageButtonInfo> _pageButtons = new();
        private ObservableCollection<PageButtonInfo> _pageNavButtons = new();   // page-number row ‹1 2 3›
 
        public ObservableCollection<EmailItem> DisplayedEmails
        {
            get => _displayedEmails;
            private set => SetProperty(ref _displayedEmails, value);
        }
 
        public ObservableCollection<PageButtonInfo> PageButtons
        {
            get => _pageButtons;
            private set => SetProperty(ref _pageButtons, value);
        }
 
        // 1 … totalPages sliding window buttons for the inline pagination click row
        public ObservableCollection<PageButtonInfo> PageNavButtons
        {
            get => _pageNavButtons;
            private set => SetProperty(ref _pageNavButtons, value);
        }
        private string _searchText       = string.Empty;
        private string _currentFolder    = "all";
        private int _currentPage         = 1;
        /// <summary>
        /// -1 means "All" and makes TotalPages 1; any other value is divided into the filtered
        /// count.
        /// </summary>
        private int _pageSize            = -1;     // start as "All"
        private bool _allChecked         = false;
        private bool _sortDesc           = true;   // true = newest first (Z→A)
        private int? _rangeAnchorIdx;
        private int? _rangeEndIdx;
        public List<int> PageSizeOptions { get; } = new() { 10, 25, 50, 100, -1 };

        public EmailListViewModel()
        {
            SortByCommand = new RelayCommand(param =>
            {
                string? key = param?.ToString();
                SortColumn col = key == "From" ? SortColumn.From
                                : key == "Subject" ? SortColumn.Subject
                                : SortColumn.Date;
                ApplySortColumn(col);
            });
            PreviousEmailCommand = new RelayCommand(() =>
            {
                int n = GetSelectedOneBasedIndex();
                if (n > 1)
                    NavigateToEmailOrdinal(n - 1);
            }, () => CanGoPreviousEmail);

            NextEmailCommand = new RelayCommand(() =>
            {
                int n = GetSelectedOneBasedIndex();
                if (n > 0 && n < TotalFilteredEmails)
                    NavigateToEmailOrdinal(n + 1);
            }, () => CanGoNextEmail);

            GoToEmailOrdinalCommand = new RelayCommand(p =>
            {
                int n = 0;
                // Accepts an int or anything whose text parses as one; parse failure leaves 0,
                // which is ignored.
                if (p is int i) n = i;
                else if (p != null) int.TryParse(p.ToString(), out n);
                if (n >= 1)
                    NavigateToEmailOrdinal(n);
            });

            // Jump to a specific page number (used by the inline pagination click row)
            GoToPageCommand = new RelayCommand(p =>
            {
                int pg = 0;
                if (p is int i) pg = i;
                else if (p != null) int.TryParse(p.ToString(), out pg);
                // Out-of-range pages are dropped here, and GoToPage also ignores the page already
                // shown.
                if (pg >= 1 && pg <= TotalPages)
                    GoToPage(pg);
            });
            GoPrevPageNavCommand     = new RelayCommand(() => GoToPage(_currentPage - 1), () => CanGoPrevPageNav);
            GoNextPageNavCommand     = new RelayCommand(() => GoToPage(_currentPage + 1), () => CanGoNextPageNav);
            ApplyFiltersCommand      = new RelayCommand(() =>
            {
                ClearRange();
                _currentPage = 1;
                Refresh();
            });
        }

        // Exposes the preview's previous/next email commands on this ViewModel.
        public void WirePreviewNavigation(EmailPreviewViewModel preview)
        {
            if (preview == null) return;
            PreviewPreviousEmailCommand = preview.PreviousEmailCommand;
            PreviewNextEmailCommand     = preview.NextEmailCommand;
            OnPropertyChanged(nameof(PreviewPreviousEmailCommand));
            OnPropertyChanged(nameof(PreviewNextEmailCommand));
        }

        public RelayCommand SortByCommand         { get; }
        public RelayCommand NextEmailCommand      { get; }
        public RelayCommand PreviousEmailCommand  { get; }
        public RelayCommand GoToEmailOrdinalCommand { get; }
        public RelayCommand GoPrevPageNavCommand  { get; private set; } = null!;
        public RelayCommand GoNextPageNavCommand  { get; private set; } = null!;
        public RelayCommand GoToPageCommand       { get; private set; } = null!;
        public RelayCommand PreviewPreviousEmailCommand { get; private set; } = null!;
        public RelayCommand PreviewNextEmailCommand     { get; private set; } = null!;
        public RelayCommand ApplyFiltersCommand   { get; }

        public event Action<EmailItem?>? EmailSelected;

        private EmailItem? _selectedEmail;
        private EmailItem? _pendingSelectionAfterRefresh;  // set before Refresh() when we want a specific email selected

        public bool HasEmails   => _allEmails.Count > 0;
        public bool IsEmpty     => _allEmails.Count == 0;

        /// <summary>
        /// True when emails are loaded but the current filter combination yields zero results.
        /// Drives the "nothing matches these filters" empty state in the UI.
        /// </summary>
        public bool HasNoFilterMatches => HasEmails && TotalFilteredEmails == 0;

        public bool CanNavigatePrevious => CanGoPreviousEmail;
        public bool CanNavigateNext     => CanGoNextEmail;

        public void NavigatePrevious()
        {
            int n = GetSelectedOneBasedIndex();
            if (n > 1)
                NavigateToEmailOrdinal(n - 1);
        }

        public void NavigateNext()
        {
            int n = GetSelectedOneBasedIndex();
            if (n > 0 && n < TotalFilteredEmails)
                NavigateToEmailOrdinal(n + 1);
        }

        public EmailItem? SelectedEmail
        {
            get => _selectedEmail;
            set
            {
                // Fires only on an actual change, so setting the same email again neither raises
                // EmailSelected nor rebuilds the buttons.
                if (SetProperty(ref _selectedEmail, value))
                {
                    EmailSelected?.Invoke(_selectedEmail);
                    RebuildEmailJumpButtons();
                    OnPropertyChanged(nameof(CanGoPreviousEmail));
                    OnPropertyChanged(nameof(CanGoNextEmail));
                }
            }
        }

        private bool _showCombinedEmails;
        public bool ShowCombinedEmails
        {
            get => _showCombinedEmails;
            set
            {
                // The list changes length, so a shift-range built on the old one is dropped.
                if (SetProperty(ref _showCombinedEmails, value))
                {
                    ClearRange();
                    Refresh();
                }
            }
        }

        private DateTime? _activeDateFrom;
        private DateTime? _activeDateTo;
        private SortColumn _sortColumn = SortColumn.Date;

        private string? _selectedSourceFilePath;

        /// <summary>Snapshot of all loaded emails — matches the loaded-folder count shown in the pagination header (same as "All" export selection).</summary>
        public IReadOnlyList<EmailItem> AllEmailsForBatch => _allEmails;

        // ── Properties ───────────────────────────────────────────────────────────

        /// <summary>
        /// Check-all state; setting it checks or unchecks every displayed email.
        /// </summary>
        public bool AllChecked
        {
            get => _allChecked;
            set
            {
                // Changing check-all discards any shift-range so a later shift-click starts fresh.
                ClearRange();
                SetProperty(ref _allChecked, value);
                // Apply check state to all emails in the current filter so the
                // "All" checkbox selects the entire filtered set, not just the current page
                foreach (EmailItem email in DisplayedEmails)
                    email.IsSelected = value;
            }
        }
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (!SetProperty(ref _searchText, value)) return;
                // Always clear highlights when the user starts a new search.
                ClearRange();
                ClearHighlights();
                _currentPage = 1;
                Refresh();
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                // Setting the page always refreshes, even when the value is unchanged.
                SetProperty(ref _currentPage, value);
                // Repopulate DisplayedEmails for the new page.
                // Highlights are intentionally NOT cleared here.
                Refresh();
                OnPropertyChanged(nameof(CanGoPreviousEmail));
                OnPropertyChanged(nameof(CanGoNextEmail));
            }
        }

        public int PageSize
        {
            get => _pageSize;
            set
            {
                if (!SetProperty(ref _pageSize, value)) return;
                _currentPage = 1;
                // Fire TotalPages notification before Refresh() rebuilds the buttons.
                OnPropertyChanged(nameof(TotalPages));
                Refresh();
            }
        }

        public int TotalFilteredEmails { get; private set; }

        /// <summary>
        /// Always at least 1, even when nothing matches. For example 51 emails with PageSize 25
        /// gives 3 pages.
        /// </summary>
        public int TotalPages => _pageSize == -1
            ? 1
            : Math.Max(1, (int)Math.Ceiling(
                (double)TotalFilteredEmails / PageSize));

        /// <summary>
        /// These test the selected email's position in the filtered list; 0 means no selection, so
        /// both are false then.
        /// </summary>
        public bool CanGoPreviousEmail => GetSelectedOneBasedIndex() > 1;

        public bool CanGoNextEmail =>
            GetSelectedOneBasedIndex() is int g && g > 0 && g < TotalFilteredEmails;

        /// <summary>True when there is more than one page.</summary>
        public bool HasMultiplePages => TotalPages > 1;
        public bool CanGoPrevPageNav => _currentPage > 1;
        public bool CanGoNextPageNav => _currentPage < TotalPages;

        // ── Sort properties ──────────────────────────────────────────────────────

        public string FromArrow    => _sortColumn == SortColumn.From    ? (_sortDesc ? "▼" : "▲") : "↕";
        public string SubjectArrow => _sortColumn == SortColumn.Subject ? (_sortDesc ? "▼" : "▲") : "↕";
        public string DateArrow    => _sortColumn == SortColumn.Date    ? (_sortDesc ? "▼" : "▲") : "↕";

        public bool IsFromSorted    => _sortColumn == SortColumn.From;
        public bool IsSubjectSorted => _sortColumn == SortColumn.Subject;
        public bool IsDateSorted    => _sortColumn == SortColumn.Date;

        private void ApplySortColumn(SortColumn col)
        {
            if (_sortColumn == col)
                _sortDesc = !_sortDesc;
            else
            {
                _sortColumn = col;
                // Switching column resets the direction: Date starts newest-first and text columns
                // start A→Z. Clicking the same column again flips the direction.
                _sortDesc   = col == SortColumn.Date;  // first click: Date starts descending, text columns ascending
            }
            OnPropertyChanged(nameof(FromArrow));
            OnPropertyChanged(nameof(SubjectArrow));
            OnPropertyChanged(nameof(DateArrow));
            OnPropertyChanged(nameof(IsFromSorted));
            OnPropertyChanged(nameof(IsSubjectSorted));
            OnPropertyChanged(nameof(IsDateSorted));
            ClearRange();
            ClearHighlights();
            _currentPage = 1;
            Refresh();
        }

        private void Refresh()
        {
            // 1. Filter
            IEnumerable<EmailItem> filtered = _allEmails;

            if (_currentFolder != "all")
                filtered = filtered.Where(e =>
                    string.Equals(e.FolderName, _currentFolder, StringComparison.OrdinalIgnoreCase));

            // The source-file filter applies only while combined view is off. An empty or null
            // path means no source filter.
            if (!ShowCombinedEmails && !string.IsNullOrEmpty(_selectedSourceFilePath))
                filtered = filtered.Where(e => PathEquals(e.SourceFilePath, _selectedSourceFilePath));

            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // The query is trimmed and lower-cased once, and each field is lower-cased per
                // item, so matching ignores case. A null field counts as no match.
                var q = _searchText.Trim().ToLowerInvariant();
                filtered = filtered.Where(e =>
                    (e.From?.ToLowerInvariant().Contains(q)     ?? false) ||
                    (e.FromName?.ToLowerInvariant().Contains(q) ?? false) ||
                    (e.Subject?.ToLowerInvariant().Contains(q)  ?? false));
            }

            // Inclusive local-calendar-day range: [from.Date, to.Date]
            // Emails with unparseable header dates (DateTime.MinValue) are kept.
            // Do not add timezone conversion — compare e.Date directly.
            if (_activeDateFrom.HasValue && _activeDateTo.HasValue)
            {
                var fromDay = _activeDateFrom.Value.Date;
                var toDay   = _activeDateTo.Value.Date;
                filtered = filtered.Where(e =>
                    e.Date == DateTime.MinValue ||
                    (e.Date.Date >= fromDay &&
                    e.Date.Date <= toDay));
            }

            // 2. Sort
            var ordered = ApplySort(filtered).ToList();

            _filteredOrdered  = ordered;
            TotalFilteredEmails = ordered.Count;
            OnPropertyChanged(nameof(TotalFilteredEmails));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(CanGoPreviousEmail));
            OnPropertyChanged(nameof(CanGoNextEmail));
            OnPropertyChanged(nameof(HasNoFilterMatches));

            // 3. Page slice (the full ordered list)
            List<EmailItem> pageSlice = ordered;

            // 4. Update display collection
            _displayedEmails.Clear();
            foreach (EmailItem email in pageSlice)
                _displayedEmails.Add(email);

            // ── Re-establish selection on the new page ────────────────────────
            if (pageSlice.Count == 0)
            {
                SelectedEmail = null;
            }
            else if (_pendingSelectionAfterRefresh != null)
            {
                EmailItem? pending = _pendingSelectionAfterRefresh;
                _pendingSelectionAfterRefresh = null;
                SelectedEmail = pageSlice.Contains(pending) ? pending : null;
            }
            else if (_selectedEmail != null && !pageSlice.Contains(_selectedEmail))
            {
                SelectedEmail = null;
            }

            RebuildEmailJumpButtons();
            RebuildPageNavButtons();
            // Runs after the display list is rebuilt so the check-all box reflects the new rows.
            SyncAllCheckedFromDisplayed();
        }

        /// <summary>Applies the current sort column and direction to a filtered sequence.</summary>
        private IEnumerable<EmailItem> ApplySort(IEnumerable<EmailItem> source) =>
            _sortColumn switch
            {
                SortColumn.From    => _sortDesc
                    ? source.OrderByDescending(e => e.From    ?? string.Empty, NaturalSortComparer.Instance)
                    : source.OrderBy          (e => e.From    ?? string.Empty, NaturalSortComparer.Instance),
                SortColumn.Subject => _sortDesc
                    ? source.OrderByDescending(e => e.Subject ?? string.Empty, NaturalSortComparer.Instance)
                    : source.OrderBy          (e => e.Subject ?? string.Empty, NaturalSortComparer.Instance),
                _                  => _sortDesc
                    ? source.OrderByDescending(e => e.Date)
                    : source.OrderBy          (e => e.Date),
            };

        /// <summary>
        /// 1-based position of the selected email in the filtered list, or 0 when none is selected.
        /// </summary>
        private int GetSelectedOneBasedIndex()
        {
            if (_selectedEmail is null || _filteredOrdered is null || _filteredOrdered.Count == 0)
                return 0;
            // IndexOf uses EmailItem equality and is a linear scan, run each time the navigation
            // state is read.
            int i = _filteredOrdered.IndexOf(_selectedEmail);
            return i < 0 ? 0 : i + 1;
        }

        /// <summary>Selects email by 1-based position in the filtered list and jumps to the page that contains it.</summary>
        private void NavigateToEmailOrdinal(int oneBased)
        {
            if (_filteredOrdered is null || oneBased < 1 || oneBased > _filteredOrdered.Count)
                return;

            EmailItem target = _filteredOrdered[oneBased - 1];
            // Every email sits on the one list, so any ordinal lands on page 1; the page reset
            // only fires notifications when the current page differs.
            const int page         = 1;   // always page 1 — no slot window
            // Refresh consumes this pending item and selects it only if it is still in the rebuilt
            // list; otherwise the selection becomes null.
            _pendingSelectionAfterRefresh = target;  // Refresh() will select it once DisplayedEmails is rebuilt
            if (_currentPage != page)
            {
                _currentPage = page;
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(CanGoPreviousEmail));
                OnPropertyChanged(nameof(CanGoNextEmail));
            }
            // Refresh runs even when the page is unchanged, because it is the step that applies
            // the pending selection.
            Refresh();  // always run — pending selection handles the rest
        }

        private void RebuildEmailJumpButtons()
        {
            var buttons = new ObservableCollection<PageButtonInfo>();
            int total = TotalFilteredEmails;
            int sel   = GetSelectedOneBasedIndex();
            int active = sel;

            void AddNum(int num) =>
                buttons.Add(new PageButtonInfo
                {
                    PageNumber = num,
                    IsActive   = active > 0 && num == active,
                    Command    = GoToEmailOrdinalCommand
                });

            // With emails present but nothing selected, the row is built as if email 1 were
            // selected, yet no button is marked active.
            if (total > 0 && sel <= 0)
                sel = 1;

            if (total == 0)
            {
                PageButtons = buttons;
                return;
            }

            if (total == 1)
            {
                AddNum(1);
            }
            else if (total == 2)
            {
                AddNum(1);
                AddNum(2);
            }
            else
            {
                // The row is always three consecutive ordinals; at the ends the window pins to
                // 1..3 or total-2..total. For example sel 1 gives 1 2 3, sel 7 of 10 gives 6 7 8,
                // and sel 10 of 10 gives 8 9 10.
                int start, highlight, end;
                if (sel <= 1)
                {
                    start = 1;
                    highlight = 2;
                    end = 3;
                }
                else if (sel >= total)
                {
                    start = total - 2;
                    highlight = total - 1;
                    end = total;
                }
                else
                {
                    start = sel - 1;
                    highlight = sel;
                    end = sel + 1;
                }

                AddNum(start);
                AddNum(highlight);
                AddNum(end);
            }

            PageButtons = buttons;
        }

        public void LoadEmails(IEnumerable<EmailItem> emails)
        {
            ClearRange();
            ClearHighlights();
            // The list is copied, so later changes to the caller's sequence do not reach this
            // view.
            _allEmails = new List<EmailItem>(emails);
            // Reset pagination and filter state on fresh load
            _currentPage = 1;
            _currentFolder = "all";
            _searchText = string.Empty;
            _activeDateFrom = null;
            _activeDateTo = null;
            // Do NOT reset _pageSize here — the chosen page size persists across file loads.
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasEmails));
            OnPropertyChanged(nameof(IsEmpty));

            Refresh();
        }

        public void AppendEmails(IEnumerable<EmailItem> emails)
        {
            // A null sequence is ignored here, while LoadEmails would throw on one.
            if (emails is null) return;
            ClearRange();
            _allEmails.AddRange(emails);
            OnPropertyChanged(nameof(HasEmails));
            OnPropertyChanged(nameof(IsEmpty));
            Refresh();
        }

        public void RemoveEmailsFromSource(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath)) return;

            ClearRange();

            // The selection is cleared before removal so EmailSelected fires with null, rather
            // than Refresh silently dropping an email that no longer exists.
            if (string.Equals(_selectedEmail?.SourceFilePath, sourceFilePath, StringComparison.OrdinalIgnoreCase))
                SelectedEmail = null;

            // The match is a case-insensitive exact string compare, unlike PathEquals, so slash or
            // trailing-separator differences are not ignored here.
            _allEmails.RemoveAll(email => string.Equals(email.SourceFilePath, sourceFilePath, StringComparison.OrdinalIgnoreCase));
            OnPropertyChanged(nameof(HasEmails));
            OnPropertyChanged(nameof(IsEmpty));
            Refresh();
        }

        /// <summary>
        /// Clears all loaded emails and resets all filter/pagination state back to
        /// the freshly-constructed defaults. Called when the user clicks Clear or
        /// removes the last open folder — discards every trace of the previous session.
        /// </summary>
        public void ResetToInitialState()
        {
            ClearRange();
            // 1. Clear data
            _allEmails.Clear();
            _filteredOrdered.Clear();
            _pendingSelectionAfterRefresh = null;
            // The backing field is set directly to avoid SetProperty, Refresh and the event;
            // listeners are told once at the end.
            _selectedEmail = null;          // private field only — no Refresh, no event

            // 2. Reset all filter/pagination fields to freshly-constructed defaults.
            _searchText       = string.Empty;
            _currentFolder    = "all";
            _currentPage      = 1;
            _pageSize         = -1;
            _allChecked       = false;
            _activeDateFrom   = null;
            _activeDateTo     = null;
            _sortColumn       = SortColumn.Date;
            _sortDesc         = true;
            _showCombinedEmails   = false;
            _selectedSourceFilePath = null;
            // Everything is reset before the notifications below, so bindings never read a
            // half-reset state.
            TotalFilteredEmails = 0;

            // 3. Clear the display collections
            _displayedEmails.Clear();
            _pageButtons.Clear();
            _pageNavButtons.Clear();

            // 4. One batch of notifications for all UI updates
            OnPropertyChanged(nameof(ShowCombinedEmails));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(PageSize));
            OnPropertyChanged(nameof(AllChecked));
            OnPropertyChanged(nameof(TotalFilteredEmails));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(HasEmails));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasNoFilterMatches));
            OnPropertyChanged(nameof(CanGoPreviousEmail));
            OnPropertyChanged(nameof(CanGoNextEmail));
            OnPropertyChanged(nameof(CanGoPrevPageNav));
            OnPropertyChanged(nameof(CanGoNextPageNav));
            OnPropertyChanged(nameof(FromArrow));
            OnPropertyChanged(nameof(SubjectArrow));
            OnPropertyChanged(nameof(DateArrow));
            OnPropertyChanged(nameof(IsFromSorted));
            OnPropertyChanged(nameof(IsSubjectSorted));
            OnPropertyChanged(nameof(IsDateSorted));

            // 5. Notify listeners that nothing is selected.
            EmailSelected?.Invoke(null);
        }

        public void FilterByFolder(string folderKey)
        {
            // Clear highlights BEFORE changing scope.
            ClearRange();
            ClearHighlights();
            // A null key falls back to "all", which disables the folder filter.
            _currentFolder = folderKey ?? "all";
            _currentPage   = 1;
            _activeDateFrom = null;
            _activeDateTo   = null;
            // Search text is cleared via the field, so the SearchText setter's own Refresh is
            // skipped and only the one below runs.
            _searchText     = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            Refresh();
        }

        public void FilterBySource(string? sourceFilePath)
        {
            _selectedSourceFilePath = sourceFilePath;
            // Picking a source turns combined view off, otherwise the source filter would be
            // ignored in Refresh.
            _showCombinedEmails = false;
            OnPropertyChanged(nameof(ShowCombinedEmails));
            // Clear highlights BEFORE changing scope.
            ClearRange();
            ClearHighlights();
            _currentPage = 1;
            Refresh();
        }

        /// <summary>
        /// Applies a date range filter and resets to page 1.
        /// Inclusive: emails where Date.Date >= from.Date AND Date.Date <= to.Date.
        /// Coexists with active folder and combined-search filters.
        /// </summary>
        public void ApplyDateFilter(DateTime from, DateTime to)
        {
            ClearRange();
            // Clear highlights BEFORE changing scope.
            ClearHighlights();
            var lo = from.Date;
            var hi = to.Date;
            // Reversed bounds are swapped, so a range picked backwards still matches the same
            // days.
            if (hi < lo)
            {
                var tmp = hi;
                hi = lo;
                lo = tmp;
            }

            _activeDateFrom = lo;
            _activeDateTo   = hi;

            // Do NOT force sort — preserve the user's current sort column and direction.
            // The Refresh below re-applies the existing sort to the date-filtered set.
            _currentPage = 1;
            Refresh();
        }

        /// <summary>
        /// Forward and back slashes count as the same, trailing separators are ignored, and the
        /// compare is case-insensitive. A null or empty path never equals anything, not even
        /// another empty path.
        /// </summary>
        private static bool PathEquals(string? p1, string? p2)
        {
            if (string.IsNullOrEmpty(p1) || string.IsNullOrEmpty(p2)) return false;
            string a = p1.Replace('/', '\\').TrimEnd('\\');
            string b = p2.Replace('/', '\\').TrimEnd('\\');
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public void ClearRange()
        {
            _rangeAnchorIdx = null;
            _rangeEndIdx    = null;
        }

        public void SetRangeAnchor(EmailItem item)
        {
            int idx = GetFilteredIndex(item);
            // Items not in the filtered list leave the current anchor untouched.
            if (idx < 0) return;
            _rangeAnchorIdx = idx;
            _rangeEndIdx    = idx;
        }

        public void ApplyShiftClick(EmailItem endItem)
        {
            if (endItem == null || _filteredOrdered == null || _filteredOrdered.Count == 0) return;
            int endIdx = GetFilteredIndex(endItem);
            if (endIdx < 0) return;

            // With no stored anchor, the currently selected email is the anchor; if it is not in
            // the filtered list, the click starts a one-item range at the clicked row.
            int anchor  = _rangeAnchorIdx ?? GetFilteredIndex(_selectedEmail);
            if (anchor < 0) anchor = endIdx;

            int oldEnd  = _rangeEndIdx ?? anchor;
            ApplyRange(anchor, oldEnd, anchor, endIdx);
            _rangeAnchorIdx = anchor;
            _rangeEndIdx    = endIdx;
            SyncAllCheckedFromDisplayed();
        }

        public void ShiftMoveBy(int delta)
        {
            if (_filteredOrdered == null || _filteredOrdered.Count == 0) return;
            int anchor  = _rangeAnchorIdx ?? GetFilteredIndex(_selectedEmail);
            if (anchor < 0) anchor = 0;
            int oldEnd  = _rangeEndIdx ?? anchor;
            // The new end is clamped to 0..Count-1. Moving past either end is a no-op and returns
            // before anything changes.
            int newEnd  = Math.Max(0, Math.Min(_filteredOrdered.Count - 1, oldEnd + delta));
            if (newEnd == oldEnd) return;

            ApplyRange(anchor, oldEnd, anchor, newEnd);
            _rangeAnchorIdx = anchor;
            _rangeEndIdx    = newEnd;
            SyncAllCheckedFromDisplayed();
            // The view follows the moving end of the range; ordinals are 1-based, so index newEnd
            // is ordinal newEnd + 1.
            NavigateToEmailOrdinal(newEnd + 1);
        }

        /// <summary>
        /// Indices are positions in _filteredOrdered. Items in the old span but outside the new
        /// span are unchecked, then the whole new span is checked. For example anchor 2 with old
        /// end 6 and new end 4 unchecks 5 and 6 and checks 2..4.
        /// </summary>
        private void ApplyRange(int anchor, int oldEnd, int newAnchor, int newEnd)
        {
            int oldMin = Math.Min(anchor, oldEnd);
            int oldMax = Math.Max(anchor, oldEnd);
            int newMin = Math.Min(newAnchor, newEnd);
            int newMax = Math.Max(newAnchor, newEnd);

            for (int i = oldMin; i <= oldMax; i++)
            {
                if (i < newMin || i > newMax)
                    _filteredOrdered[i].IsSelected = false;
            }
            for (int i = newMin; i <= newMax; i++)
                _filteredOrdered[i].IsSelected = true;
        }

        private int GetFilteredIndex(EmailItem? item)
        {
            if (item == null || _filteredOrdered == null) return -1;
            return _filteredOrdered.IndexOf(item);
        }

        private void SyncAllCheckedFromDisplayed()
        {
            // An empty display counts as not all checked, so check-all clears when nothing is
            // shown.
            bool allChecked = _displayedEmails.Count > 0 &&
                              _displayedEmails.All(e => e.IsSelected);
            if (_allChecked != allChecked)
            {
                _allChecked = allChecked;
                OnPropertyChanged(nameof(AllChecked));
            }
        }

        /// <summary>
        /// Marks every email on the current page as highlighted.
        /// </summary>
        public void HighlightCurrentPage()
        {
            foreach (EmailItem email in _displayedEmails)
                email.IsHighlighted = true;
        }

        /// <summary>
        /// Clears IsHighlighted on all loaded items.
        /// </summary>
        public void ClearHighlights()
        {
            // Iterate the entire source collection — not just the visible page —
            // so highlights on hidden items are also cleared.
            foreach (var email in _allEmails)
                email.IsHighlighted = false;
        }

        /// <summary>
        /// Checks every visible email on the current page.
        /// Called by "Select this page" button — IsSelected = true leaves IsHighlighted alone.
        /// </summary>
        public void SelectCurrentPage()
        {
            // Only shown rows are checked, and the range is cleared afterwards so the next
            // shift-click anchors anew.
            foreach (EmailItem email in _displayedEmails)
                email.IsSelected = true;
            ClearRange();
            SyncAllCheckedFromDisplayed();
        }

        private void GoToPage(int page)
        {
            // Highlights are cleared only when the page really changes, after these bounds and
            // same-page checks pass.
            if (page < 1 || page > TotalPages || page == _currentPage)
                return;

            // Clear all highlights before leaving the current page.
            ClearHighlights();

            _currentPage = page;
            OnPropertyChanged(nameof(CurrentPage));
            Refresh();
        }

        private void RebuildPageNavButtons()
        {
            _pageNavButtons.Clear();

            int total   = TotalPages;
            int current = _currentPage;

            OnPropertyChanged(nameof(HasMultiplePages));
            OnPropertyChanged(nameof(CanGoPrevPageNav));
            OnPropertyChanged(nameof(CanGoNextPageNav));

            if (total <= 1)
            {
                _pageNavButtons.Add(new PageButtonInfo { PageNumber = 1, IsActive = true, Command = GoToPageCommand });
                return;
            }

            // Compute the 3-button sliding window: prev, current, next.
            int start, middle, last;
            if (current <= 1)
            { start = 1; middle = Math.Min(2, total); last = Math.Min(3, total); }
            else if (current >= total)
            { start = Math.Max(1, total - 2); middle = Math.Max(1, total - 1); last = total; }
            else
            { start = current - 1; middle = current; last = current + 1; }

            // IsActive compares against the real current page, not the middle button, so on the
            // first page button 1 is active even though 2 is the middle button.
            foreach (int p in new[] { start, middle, last }.Where(p => p >= 1 && p <= total).Distinct())
            {
                _pageNavButtons.Add(new PageButtonInfo
                {
                    PageNumber = p,
                    IsActive   = p == current,
                    Command    = GoToPageCommand
                });
            }
        }
    }
}
