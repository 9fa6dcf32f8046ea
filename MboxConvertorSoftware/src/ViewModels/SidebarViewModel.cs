/*
 * Manages the sidebar's list of loaded mbox files, their check boxes, a tri-state select-all box
 * and the date range for filtering. It loads no files itself. Instead, commands and state changes
 * become events for other code to handle: add requested, file selected, file removed, filter
 * applied and checked set changed. AddMboxFile and RemoveMboxFile keep the per-item CheckedChanged
 * subscriptions paired. The _isSyncingSelectAll flag stops select-all changes and per-item changes
 * from feeding back into each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MboxToPDF.Models;
using MboxConvertorSoftware.ViewModels.Base;

namespace MboxConvertorSoftware.ViewModels
{
    public class SidebarViewModel : ViewModelBase
    {
        private FolderItem? _selectedFolder;
        /// <summary>
        /// The default filter window runs from one month before construction to construction time,
        /// and ResetToInitialState restores the same relative window.
        /// </summary>
        private DateTime _filterFromDate = DateTime.Now.AddMonths(-1);
        private DateTime _filterToDate = DateTime.Now;
        /// <summary>
        /// null is the indeterminate state, used when only some files are checked.
        /// </summary>
        private bool? _selectAllChecked = false;
        /// <summary>
        /// Set while code rather than the user is changing check states, so the handlers skip their
        /// own syncing and event raising.
        /// </summary>
        private bool _isSyncingSelectAll;

        public ObservableCollection<FolderItem> Folders { get; } = [];

        public FolderItem? SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                // MboxFileSelected fires only on an actual change, and passes null when the
                // selection is cleared.
                if (SetProperty(ref _selectedFolder, value))
                    MboxFileSelected?.Invoke(_selectedFolder?.FilePath);
            }
        }

        public bool? SelectAllChecked
        {
            get => _selectAllChecked;
            set
            {
                // Items are updated only for a user-driven true or false. A null value, or a value
                // written by SyncSelectAllState, is just stored.
                if (SetProperty(ref _selectAllChecked, value) && !_isSyncingSelectAll && value.HasValue)
                {
                    _isSyncingSelectAll = true;
                    try
                    {
                        foreach (var folder in Folders)
                            folder.IsChecked = value.Value;
                    }
                    finally
                    {
                        _isSyncingSelectAll = false;
                    }

                    // Raised once after the loop, because the item handlers are muted by the flag
                    // during it.
                    CheckedFilesChanged?.Invoke();
                }
            }
        }

        public DateTime FilterFromDate
        {
            get => _filterFromDate;
            set => SetProperty(ref _filterFromDate, value);
        }

        public DateTime FilterToDate
        {
            get => _filterToDate;
            set => SetProperty(ref _filterToDate, value);
        }

        public RelayCommand ApplyFilterCommand { get; }
        public RelayCommand AddMboxFileCommand { get; }
        public RelayCommand RemoveMboxFileCommand { get; }
        public event Action<DateTime, DateTime>? FilterApplied;
        public event Action? AddMboxFileRequested;
        public event Action<string>? MboxFileRemoveRequested;
        public event Action<string>? MboxFileSelected;
        public event Action? CheckedFilesChanged;

        public SidebarViewModel()
        {
            ApplyFilterCommand = new RelayCommand(() =>
                FilterApplied?.Invoke(FilterFromDate, FilterToDate));

            AddMboxFileCommand = new RelayCommand(() =>
                AddMboxFileRequested?.Invoke());

            // A parameter that is not a FolderItem becomes null and is ignored by RemoveMboxFile.
            RemoveMboxFileCommand = new RelayCommand(item =>
                RemoveMboxFile(item as FolderItem));
        }

        public bool ContainsFile(string filePath)
        {
            // The comparison is case-insensitive, so C:\Mail\a.mbox and c:\mail\A.MBOX count as
            // the same file.
            return Folders.Any(item =>
                string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        }

        public void AddMboxFile(string filePath, int emailCount)
        {
            // Blank paths and duplicates are ignored without raising any event.
            if (string.IsNullOrWhiteSpace(filePath) || ContainsFile(filePath)) return;

            var mboxFile = new FolderItem
            {
                Name = Path.GetFileName(filePath),
                IconKind = "Folder",
                FilePath = filePath,
                Count = emailCount,
                CanRemove = true,
                Description = filePath,
                IsChecked = false
            };

            mboxFile.CheckedChanged += OnFolderItemCheckedChanged;

            Folders.Add(mboxFile);
            SyncSelectAllState();
            // Raises MboxFileSelected with the new path. The file starts unchecked, so select-all
            // becomes false, or indeterminate if any other file is checked.
            SelectedFolder = mboxFile;
            CheckedFilesChanged?.Invoke();
        }

        private void OnFolderItemCheckedChanged(FolderItem item, bool isChecked)
        {
            if (_isSyncingSelectAll) return;
            SyncSelectAllState();
            CheckedFilesChanged?.Invoke();
        }

        private void SyncSelectAllState()
        {
            if (_isSyncingSelectAll) return;

            // With the flag set, the SelectAllChecked setter stores the computed value without
            // pushing it back onto the items.
            _isSyncingSelectAll = true;
            try
            {
                // An empty list forces false. Three files with two checked are neither all nor
                // none checked, so the result is null.
                if (Folders.Count == 0)
                {
                    SelectAllChecked = false;
                    return;
                }

                var allChecked = Folders.All(f => f.IsChecked);
                var noneChecked = Folders.All(f => !f.IsChecked);

                if (allChecked)
                    SelectAllChecked = true;
                else if (noneChecked)
                    SelectAllChecked = false;
                else
                    SelectAllChecked = null;
            }
            finally
            {
                _isSyncingSelectAll = false;
            }
        }

        private void RemoveMboxFile(FolderItem? item)
        {
            if (item == null) return;

            // Unsubscribed before removal, so the item can no longer trigger syncing even when it
            // turns out not to be in the list.
            item.CheckedChanged -= OnFolderItemCheckedChanged;

            if (!Folders.Remove(item)) return;

            SyncSelectAllState();

            // If the removed file was selected, the selection moves to the first remaining file,
            // or to null when none remain, and MboxFileSelected is raised.
            if (ReferenceEquals(SelectedFolder, item))
                SelectedFolder = Folders.FirstOrDefault();

            // Raised after the list and selection are updated, so handlers see the state after
            // removal.
            MboxFileRemoveRequested?.Invoke(item.FilePath);
            CheckedFilesChanged?.Invoke();
        }

        public void ResetToInitialState()
        {
            // Handlers are detached before Clear, because clearing the collection does not
            // unsubscribe them.
            foreach (var folder in Folders)
                folder.CheckedChanged -= OnFolderItemCheckedChanged;

            Folders.Clear();
            SelectedFolder = null;
            SelectAllChecked = false;
            FilterFromDate = DateTime.Now.AddMonths(-1);
            FilterToDate = DateTime.Now;
            CheckedFilesChanged?.Invoke();
        }

        public IEnumerable<FolderItem> GetCheckedFolders()
        {
            // This query is deferred: check states are read when the result is enumerated, not
            // when the method is called.
            return Folders.Where(f => f.IsChecked);
        }

        public IEnumerable<string> GetCheckedFilePaths()
        {
            return Folders.Where(f => f.IsChecked).Select(f => f.FilePath);
        }

        public bool HasCheckedFiles => Folders.Any(f => f.IsChecked);

        public void UpdateFolderCounts(Dictionary<string, int> folderCounts)
        {
        }

        public void RefireFolder(FolderItem folder)
        {
        }
    }
}
