/*
 * Represents one mbox message for the UI, holding header fields, a body filled in later,
 * attachments, hash values and raw headers. Properties with backing fields raise PropertyChanged
 * when set. Auto-properties such as From, Subject and Date do not, so changing them after binding
 * notifies no listener. Some setters stay silent when the value is unchanged, while Body,
 * BodyHtml, IsBodyLoaded, IsStarred, Attachments, HashValues and RawHeaders always raise the
 * event. Initial, DateDisplay and FromDisplay are computed again on every read.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MboxToPDF.Models
{
    public class EmailItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _body;
        private string _bodyHtml;
        private bool _isBodyLoaded;
        private bool _isStarred;
        private bool _hasAttachments;
        private int _attachmentCount;
        /// <summary>
        /// Attachments and HashValues start empty, and their setters turn null into an empty list,
        /// so readers need no null check.
        /// </summary>
        private List<EmailAttachment> _attachments = new List<EmailAttachment>();
        private List<EmailHashValue> _hashValues = new List<EmailHashValue>();
        private bool _isHighlighted;
        private Dictionary<string, string> _rawHeaders = new Dictionary<string, string>();

        public string Id { get; set; }
        public int MessageIndex { get; set; }
        public string SourceFilePath { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public DateTime Date { get; set; }

        public string Body
        {
            get => _body;
            set { _body = value; OnPropertyChanged(nameof(Body)); }
        }

        public string BodyHtml
        {
            get => _bodyHtml;
            set { _bodyHtml = value; OnPropertyChanged(nameof(BodyHtml)); }
        }

        public bool IsBodyLoaded
        {
            get => _isBodyLoaded;
            set { _isBodyLoaded = value; OnPropertyChanged(nameof(IsBodyLoaded)); }
        }

        public string FolderName { get; set; }
        public bool IsRead { get; set; }
        public bool IsStarred
        {
            get => _isStarred;
            set { _isStarred = value; OnPropertyChanged(nameof(IsStarred)); }
        }

        public bool HasAttachments
        {
            get => _hasAttachments;
            set
            {
                // The equality check keeps a reassignment of the same value from raising a change
                // event.
                if (_hasAttachments == value) return;
                _hasAttachments = value;
                OnPropertyChanged(nameof(HasAttachments));
            }
        }

        public int AttachmentCount
        {
            get => _attachmentCount;
            set
            {
                if (_attachmentCount == value) return;
                _attachmentCount = value;
                OnPropertyChanged(nameof(AttachmentCount));
            }
        }

        public List<EmailAttachment> Attachments
        {
            get => _attachments;
            set { _attachments = value ?? new List<EmailAttachment>(); OnPropertyChanged(nameof(Attachments)); }
        }

        public List<EmailHashValue> HashValues
        {
            get => _hashValues;
            set
            {
                _hashValues = value ?? new List<EmailHashValue>();
                OnPropertyChanged(nameof(HashValues));
                // HasHashValues is computed, so it gets its own notification whenever the list is
                // replaced. Adding to the existing list in place raises nothing.
                OnPropertyChanged(nameof(HasHashValues));
            }
        }

        /// <summary>
        /// Raises PropertyChanged: the preview's Headers tab shows them once a body loads.
        /// </summary>
        public Dictionary<string, string> RawHeaders
        {
            get => _rawHeaders;
            // Unlike the list setters, this one stores null as given.
            set { _rawHeaders = value; OnPropertyChanged(nameof(RawHeaders)); }
        }
        /// <summary>
        /// Reads HashValues, which the setter keeps non-null.
        /// </summary>
        public bool HasHashValues => HashValues.Count > 0;

        // For UI avatar
        public string AvatarColor { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            // Raises the event only on a real change, like the attachment and highlight setters.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public bool IsHighlighted
        {
            get => _isHighlighted;
            set
            {
                if (_isHighlighted == value) return;
                _isHighlighted = value;
                OnPropertyChanged(nameof(IsHighlighted));
            }
        }

        /// <summary>
        /// Uses the first character of FromName, else of From, upper-cased, else "?". For example,
        /// an empty FromName with From "x@y" gives "X".
        /// </summary>
        public string Initial => string.IsNullOrEmpty(FromName) ? (string.IsNullOrEmpty(From) ? "?" : From[0].ToString().ToUpper()) : FromName[0].ToString().ToUpper();

        /// <summary>
        /// Day-month-year with a 12-hour clock and AM/PM designator, so 14:05 shows as 02:05 PM.
        /// The designator text follows the current culture.
        /// </summary>
        public string DateDisplay => Date.ToString("dd-MM-yyyy hh:mm tt");

        /// <summary>
        /// Falls back to the address when the display name is null or empty, and is null if both
        /// are.
        /// </summary>
        public string FromDisplay => string.IsNullOrEmpty(FromName) ? From : FromName;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would supply the name if it were omitted, but every caller in this
        /// class passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
