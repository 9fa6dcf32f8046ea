/*
 * Backs the sidebar's list of loaded mbox files, their check boxes, a three-state SelectAll box
 * and the date filter, reporting user actions to the owner through events instead of acting on
 * files itself. Items enter through AddMboxFile and leave through RemoveMboxFileCommand or
 * ResetToInitialState, with each item's CheckedChanged subscribed on add and unsubscribed on
 * removal. The _isSyncingSelectAll flag separates a user click on SelectAll, which pushes the
 * value down to all items, from recomputing SelectAll out of the items, so neither direction
 * triggers the other.
 */
using System;
using System.Collections.Generic;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using MboxToPDF.Models;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class SidebarViewModel : ViewModelBase
    {
        private DateTime _filterFromDate = DateTime.Now.AddMonths(-1);
        private DateTime _filterToDate = DateTime.Now;
        private FolderItem? _selectedFolder;
        private bool? _selectAllChecked = false;
        private bool _isSyncingSelectAll = false;

        public ObservableCollection<FolderItem> Folders { get; }
            = new ObservableCollection<FolderItem>();

        public FolderItem? SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                // MboxFileSelected fires only when the selection actually changes, and carries a
                // null path when the selection is cleared.
                if (SetProperty(ref _selectedFolder, value))
                    MboxFileSelected?.Invoke(_selectedFolder?.FilePath);
            }
        }

        public bool? SelectAllChecked
        {
            get => _selectAllChecked;
            set
            {
                // A null value, which only SyncSelectAllState sets for a mixed state, is not
                // pushed down to the items, and neither is any value set while the flag is raised.
                if (SetProperty(ref _selectAllChecked, value) && !_isSyncingSelectAll && value.HasValue)
                {
                    // User clicked the SelectAll checkbox — propagate to all items.
                    _isSyncingSelectAll = true;
                    try
                    {
                        // Any CheckedChanged raised while the flag is set is ignored by
                        // OnFolderItemCheckedChanged, so CheckedFilesChanged fires once below
                        // instead of once per item.
                        foreach (var folder in Folders)
                            folder.IsChecked = value.Value;
                    }
                    finally { _isSyncingSelectAll = false; }
                    CheckedFilesChanged?.Invoke();
                }
            }
        }

        public DateTime FilterFromDate { get => _filterFromDate; set => SetProperty(ref _filterFromDate, value); }
        public DateTime FilterToDate { get => _filterToDate; set => SetProperty(ref _filterToDate, value); }

        public RelayCommand ApplyFilterCommand { get; }
        public RelayCommand AddMboxFileCommand { get; }
        public RelayCommand RemoveMboxFileCommand { get; }

        public event Action<DateTime, DateTime>? FilterApplied;
        public event Action? AddMboxFileRequested;
        public event Action<string>? MboxFileRemoveRequested;
        public event Action<string?>? MboxFileSelected;
        public event Action? CheckedFilesChanged;

        public SidebarViewModel()
        {
            ApplyFilterCommand = new RelayCommand(() =>
                FilterApplied?.Invoke(FilterFromDate, FilterToDate));

            AddMboxFileCommand = new RelayCommand(() =>
                AddMboxFileRequested?.Invoke());

            // The command parameter should be the FolderItem to remove; anything else becomes null
            // and RemoveMboxFile does nothing.
            RemoveMboxFileCommand = new RelayCommand(item =>
                RemoveMboxFile(item as FolderItem));
        }

        /// <summary>
        /// Paths compare case-insensitively, so C:\Mail\a.mbox and c:\mail\A.MBOX count as one
        /// file.
        /// </summary>
        public bool ContainsFile(string filePath)
            => Folders.Any(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        public void AddMboxFile(string filePath, int emailCount)
        {
            // Blank paths and duplicates are ignored without raising any event.
            if (string.IsNullOrWhiteSpace(filePath) || ContainsFile(filePath)) return;

            var item = new FolderItem
            {
                Name        = System.IO.Path.GetFileName(filePath),
                IconKind    = "Folder",
                FilePath    = filePath,
                Count       = emailCount,
                CanRemove   = true,
                Description = filePath,
                IsChecked   = false   // nothing selected by default
            };

            item.CheckedChanged += OnFolderItemCheckedChanged;
            Folders.Add(item);
            // The new item is unchecked, so SelectAll becomes false when no item is checked, or
            // indeterminate when others are; example: two checked items plus this one give null.
            SyncSelectAllState();
            // Selecting the new item raises MboxFileSelected with its path.
            SelectedFolder = item;
            CheckedFilesChanged?.Invoke();
        }

        private void OnFolderItemCheckedChanged(FolderItem item, bool isChecked)
        {
            if (_isSyncingSelectAll) return;   // change was driven by SelectAll, not the user
            SyncSelectAllState();
            CheckedFilesChanged?.Invoke();
        }

        /// <summary>
        /// Keeps the SelectAll checkbox in sync without triggering its own
        /// SelectAllChecked setter (which would loop back and re-set all items).
        /// </summary>
        private void SyncSelectAllState()
        {
            if (_isSyncingSelectAll) return;
            _isSyncingSelectAll = true;
            try
            {
                // With no items SelectAll is false; otherwise it is true only when every item is
                // checked, false when none are, and null for a mix.
                if (Folders.Count == 0)                      { SelectAllChecked = false; return; }
                bool allChecked   = Folders.All(f => f.IsChecked);
                bool noneChecked  = Folders.All(f => !f.IsChecked);
                if (allChecked)       SelectAllChecked = true;
                else if (noneChecked) SelectAllChecked = false;
                else                  SelectAllChecked = null;   // indeterminate
            }
            finally { _isSyncingSelectAll = false; }
        }

        private void RemoveMboxFile(FolderItem? item)
        {
            if (item is null) return;
            // Unsubscribing comes first, so the handler is detached even if the item turns out not
            // to be in Folders.
            item.CheckedChanged -= OnFolderItemCheckedChanged;
            if (!Folders.Remove(item)) return;
            SyncSelectAllState();
            // If the removed item was selected, the first remaining item, or null, becomes
            // selected, which raises MboxFileSelected.
            if (ReferenceEquals(SelectedFolder, item))
                SelectedFolder = Folders.FirstOrDefault();
            MboxFileRemoveRequested?.Invoke(item.FilePath);
            CheckedFilesChanged?.Invoke();
        }

        /// <summary>
        /// Resets the sidebar to the same state it had when the app first opened
        /// in this session: no loaded files, filter dates back to their defaults.
        /// </summary>
        public void ResetToInitialState()
        {
            // Clear does not detach event handlers, so they are removed here first.
            foreach (var f in Folders)
                f.CheckedChanged -= OnFolderItemCheckedChanged;

            Folders.Clear();
            SelectedFolder  = null;
            SelectAllChecked = false;
            FilterFromDate  = DateTime.Now.AddMonths(-1);
            FilterToDate    = DateTime.Now;
            CheckedFilesChanged?.Invoke();
        }

        /// <summary>
        /// Deferred LINQ: the check state is read when the result is enumerated, not when the
        /// method is called.
        /// </summary>
        public IEnumerable<FolderItem> GetCheckedFolders()
            => Folders.Where(f => f.IsChecked);

        public IEnumerable<string> GetCheckedFilePaths()
            => Folders.Where(f => f.IsChecked).Select(f => f.FilePath);

        public bool HasCheckedFiles => Folders.Any(f => f.IsChecked);

        public void UpdateFolderCounts(Dictionary<string, int> folderCounts)
        {
        }

        /// <summary>
        /// Raises MboxFileSelected again for a file that is already selected.
        /// </summary>
        public void RefireFolder(FolderItem folder)
        {
            if (folder != null)
                MboxFileSelected?.Invoke(folder.FilePath);
        }
    }
}
