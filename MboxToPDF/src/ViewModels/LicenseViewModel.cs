/*
 * Drives the license screen. It takes a typed key, checks its shape locally, sends it to
 * LicenseService for activation, and shows the stored activation's owner, type, expiry and device
 * count. When LicenseEnforcement.IsEnabled is false, no activation is loaded, IsActivated reads
 * false, the activate command is disabled, and the status text reports a developer build while the
 * colors match the activated case. When enforcement is on, the constructor shows the locally
 * stored activation at once and then starts a background revalidation whose result replaces it.
 * Every activation state passes through ApplyStoredActivation, where null means not activated.
 */
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MboxToPDF.ViewModels
{
    public class LicenseViewModel : ViewModelBase
    {
        private readonly LicenseService _licenseService = new LicenseService();
        private string _licenseKey = string.Empty;
        private string _maskedLicenseKey = string.Empty;
        private bool _isActivated;
        private bool _isBusy;
        private string _licensedTo = "-";
        private string _licenseType = "-";
        private string _validUntil = "-";
        private string _devicesUsed = "-";
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Starts with the same color string that the class uses for format errors and failed
        /// activations.
        /// </summary>
        private string _statusMessageColor = "#7F1D1D";

        public string LicenseKey
        {
            get => _licenseKey;
            set => SetProperty(ref _licenseKey, value);
        }

        public string MaskedLicenseKey
        {
            get => _maskedLicenseKey;
            set => SetProperty(ref _maskedLicenseKey, value);
        }

        public bool IsActivated
        {
            // The backing field is masked by the enforcement switch. With licensing disabled this
            // reads false whatever was stored.
            get => LicenseEnforcement.IsEnabled && _isActivated;
            set
            {
                // The dependent status properties and the command requery run only when
                // SetProperty reports a change.
                if (SetProperty(ref _isActivated, value))
                {
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(StatusColor));
                    OnPropertyChanged(nameof(StatusBadgeBg));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            // IsBusy is part of ActivateLicenseCommand's CanExecute, so command availability is
            // re-queried on every change.
            set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string LicensedTo
        {
            get => _licensedTo;
            set => SetProperty(ref _licensedTo, value);
        }

        public string LicenseType
        {
            get => _licenseType;
            set => SetProperty(ref _licenseType, value);
        }

        public string ValidUntil
        {
            get => _validUntil;
            set => SetProperty(ref _validUntil, value);
        }

        public string DevicesUsed
        {
            get => _devicesUsed;
            set => SetProperty(ref _devicesUsed, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string StatusMessageColor
        {
            get => _statusMessageColor;
            set => SetProperty(ref _statusMessageColor, value);
        }

        public string StatusText
        {
            get
            {
                if (!LicenseEnforcement.IsEnabled) return "Developer build — licensing disabled";
                return IsActivated ? "Active" : "Inactive";
            }
        }

        public string StatusColor
        {
            get
            {
                // Uses the inactive colors only when enforcement is on and there is no activation;
                // the developer build gets the active colors.
                if (LicenseEnforcement.IsEnabled && !IsActivated) return "#EF4444";
                return "#10B981";
            }
        }

        public string StatusBadgeBg
        {
            get
            {
                if (LicenseEnforcement.IsEnabled && !IsActivated) return "#FEE2E2";
                return "#D1FAE5";
            }
        }

        public RelayCommand ActivateLicenseCommand { get; }
        public RelayCommand BuyLicenseCommand { get; }

        public LicenseViewModel()
        {
            // CanExecute blocks a second activation while one is running, and blocks activation
            // entirely when enforcement is off.
            ActivateLicenseCommand = new RelayCommand(
                async () => await ActivateLicenseAsync(),
                () => LicenseEnforcement.IsEnabled && !IsBusy);

            BuyLicenseCommand = new RelayCommand(OpenBuyPage);

            if (LicenseEnforcement.IsEnabled)
            {
                // A synchronous local read, so the screen shows the stored state before any
                // network call.
                var activation = LicenseService.ReadValidActivation();
                ApplyStoredActivation(activation);
                // The task is discarded rather than awaited, so the constructor returns at once
                // and the result is applied later.
                _ = ValidateStoredActivationAsync();
            }
        }

        /// <summary>
        /// Any exception is swallowed and the locally read activation stays on screen. A null
        /// result from validation still clears it, because ApplyStoredActivation treats null as not
        /// activated.
        /// </summary>
        private async Task ValidateStoredActivationAsync()
        {
            try
            {
                var activation = await _licenseService.ValidateStoredLicenseAsync();
                ApplyStoredActivation(activation);
            }
            catch { }
        }

        private async Task ActivateLicenseAsync()
        {
            // Normalizes input before the format check, for example " wu-ab12c-d34ef-gh56i-jk78l "
            // becomes "WU-AB12C-D34EF-GH56I-JK78L".
            var key = (LicenseKey ?? string.Empty).Trim().ToUpperInvariant();
            if (!IsValidFormat(key))
            {
                SetStatus("Enter key in format WU-AB12C-D34EF-GH56I-JK78L.", "#7F1D1D");
                return;
            }

            // The busy flag and status message are set before the await, so the button is disabled
            // while the service call runs.
            IsBusy = true;
            SetStatus("Verifying license...", "#374151");

            var result = await _licenseService.ActivateAsync(key);

            IsBusy = false;
            if (!result.Success)
            {
                SetStatus(result.Message, "#7F1D1D");
                return;
            }

            // On success the returned activation replaces the display, and the service's message
            // is shown in the success color.
            ApplyStoredActivation(result.Activation);
            SetStatus(result.Message, "#064E3B");
        }

        private void SetStatus(string message, string color)
        {
            StatusMessage = message;
            StatusMessageColor = color;
        }

        private void ApplyStoredActivation(StoredLicenseActivation activation)
        {
            IsActivated = activation != null;
            // The typed key is cleared on every apply, including after a successful activation.
            LicenseKey = string.Empty;
            // The key is shown only as bullets of the same length: a stored 26-character key gives
            // 26 bullets.
            MaskedLicenseKey = activation == null || string.IsNullOrWhiteSpace(activation.LicenseKey)
                ? string.Empty
                : new string('•', activation.LicenseKey.Length);
            LicensedTo = string.IsNullOrWhiteSpace(activation?.LicenseName) ? "-" : activation.LicenseName;
            LicenseType = string.IsNullOrWhiteSpace(activation?.LicenseType) ? "-" : activation.LicenseType;
            // An activation with no ExpiresAt shows "Lifetime". A date is shown in local time as
            // day-month-year.
            ValidUntil = activation == null
                ? "-"
                : activation.ExpiresAt?.ToLocalTime().ToString("dd-MM-yyyy") ?? "Lifetime";
            // Shows used over allowed devices, for example "2 / 3".
            DevicesUsed = activation == null ? "-" : $"{activation.ActivationCount} / {activation.DeviceLimit}";
        }

        private static bool IsValidFormat(string key)
        {
            // The pattern is anchored at both ends and needs "WU-" followed by four dash-separated
            // groups of exactly five uppercase letters or digits. Lowercase input passes only
            // because the caller uppercases it first.
            return Regex.IsMatch(key, @"^WU-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$");
        }

        /// <summary>
        /// Opens the purchase page in the default browser through the shell and ignores any launch
        /// failure.
        /// </summary>
        private static void OpenBuyPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://shop.example/buy/mbox-to-pdf")
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
