/*
 * Holds the user's output options for a conversion and remembers the chosen output folder between
 * sessions. The SavePath setter is the single place that writes the folder to OutputPathStore, so
 * the constructor, the folder browser and a reset all persist through it. At startup a stored
 * folder wins over the model defaults. The convert button only raises ConvertRequested, leaving
 * the conversion to whoever subscribes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class OutputSettingsViewModel : ViewModelBase
    {
        private string _savePath;
        public string SavePath
        {
            get => _savePath;
            set
            {
                // A path is stored only when the value actually changed and is not blank, so
                // assigning an empty or whitespace path never overwrites the stored folder.
                if (SetProperty(ref _savePath, value) && !string.IsNullOrWhiteSpace(value))
                    OutputPathStore.Save(value);
            }
        }

        private string _namingFormat;
        public string NamingFormat
        {
            get => _namingFormat;
            set => SetProperty(ref _namingFormat, value);
        }

        private bool _saveAttachments;
        public bool SaveAttachments
        {
            get => _saveAttachments;
            set => SetProperty(ref _saveAttachments, value);
        }

        private bool _openFolderAfterConversion;
        public bool OpenFolderAfterConversion
        {
            get => _openFolderAfterConversion;
            set => SetProperty(ref _openFolderAfterConversion, value);
        }

        private bool _mergeIntoSinglePdf;
        public bool MergeIntoSinglePdf
        {
            get => _mergeIntoSinglePdf;
            set => SetProperty(ref _mergeIntoSinglePdf, value);
        }

        public RelayCommand BrowseCommand { get; }
        public RelayCommand ConvertToPdfCommand { get; }
        public event Action ConvertRequested;

        /// <summary>
        /// These labels are the choices offered for NamingFormat.
        /// </summary>
        public List<string> NamingFormats { get; } = new()
        {
            "Subject + Date (dd-mm-yyyy)", "Date (dd-mm-yyyy)+ Subject ", "Sender + Subject", "Custom"
        };

        public OutputSettingsViewModel()
        {
            var defaults = new MboxToPDF.Models.OutputSettings();
            var persistedOut = OutputPathStore.Load();
            // Assigning through the property stores the chosen value again when it is not blank.
            SavePath = !string.IsNullOrWhiteSpace(persistedOut) ? persistedOut : defaults.SavePath;
            NamingFormat = defaults.NamingFormat;
            SaveAttachments = defaults.SaveAttachments;
            // MergeIntoSinglePdf is not set here, so it starts as false.
            OpenFolderAfterConversion = defaults.OpenFolderAfterConversion;

            BrowseCommand = new RelayCommand(BrowseSavePath);
            ConvertToPdfCommand = new RelayCommand(() => ConvertRequested?.Invoke());
        }

        /// <summary>
        /// WinForms folder browser with a new-folder button and the current
        /// output folder pre-selected.
        /// </summary>
        private void BrowseSavePath()
        {
            try
            {
                // The using declaration disposes the dialog when the method exits, including after
                // an exception.
                using var dlg = new FolderBrowserDialog
                {
                    SelectedPath = Directory.Exists(SavePath) ? SavePath : string.Empty,
                    ShowNewFolderButton = true,
                    Description = "Choose the folder where converted files will be saved."
                };

                // Cancelling or getting an empty selection leaves SavePath and the stored folder
                // as they were.
                if (dlg.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    return;

                // GetFullPath turns the selection into an absolute path before the setter stores
                // it.
                SavePath = Path.GetFullPath(dlg.SelectedPath);
            }
            catch (Exception ex)
            {
                Views.Dialogs.AppDialog.ShowError(
                    "The output folder could not be selected.\n\n" + ex.Message,
                    "Output Folder Error");
            }
        }

        /// <summary>
        /// Restores every output setting to defaults and clears the persisted path.
        /// </summary>
        public void ResetToDefaults()
        {
            var defaults = new MboxToPDF.Models.OutputSettings();
            // The store is cleared first. The SavePath assignment that follows stores the default
            // again if it is not blank and differs from the current path.
            OutputPathStore.Clear();

            SavePath = defaults.SavePath;
            NamingFormat = defaults.NamingFormat;
            SaveAttachments = defaults.SaveAttachments;
            OpenFolderAfterConversion = defaults.OpenFolderAfterConversion;
            // Merging is reset to false directly, because the defaults object does not supply this
            // value.
            MergeIntoSinglePdf = false;
        }
    }
}
