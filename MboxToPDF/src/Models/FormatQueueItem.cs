using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.Models
{
    /// <summary>
    /// A row in the "Loaded Formats" queue on the Convert screen — one per
    /// format the user has added to the current conversion.
    /// </summary>
    public class FormatQueueItem : ViewModelBase
    {
        public ExportFormat Format { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }

        /// <summary>
        /// The status strings are compared verbatim by the flags below; a spelling change here or
        /// in a caller silently leaves all three flags false.
        /// </summary>
        private string _status = "Queued";           // Queued, Converting, Done, Failed
        public string Status
        {
            get => _status;
            set
            {
                // The derived flags only re-notify when the status actually changed, so bindings
                // on them stay in step with Status.
                if (SetProperty(ref _status, value))
                {
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(IsDone));
                    OnPropertyChanged(nameof(IsFailed));
                }
            }
        }

        public bool IsActive => Status == "Converting";
        public bool IsDone => Status == "Done";
        public bool IsFailed => Status == "Failed";
    }
}
