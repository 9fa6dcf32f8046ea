using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MboxToPDF.Models;

namespace MboxToPDF
{
    /// <summary>
    /// Outcome of an activation attempt; Activation is set only on success.
    /// </summary>
    public sealed class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public StoredLicenseActivation Activation { get; set; }
    }

    /// <summary>
    /// Activates and revalidates the product licence against the licence API and keeps the
    /// activation in license.json under the roaming application-data folder. The API's base
    /// address comes from the MBOXTOPDF_LICENSE_API environment variable, else the product's own.
    /// </summary>
    public class LicenseService
    {
        private const string ProductId = "mbox-to-pdf";
        private const string DefaultApiBase = "https://license.selnoto.example/api";
        private const string ApiSetting = "MBOXTOPDF_LICENSE_API";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxToPDF", "license.json");

        private static string ApiBase
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable(ApiSetting);
                return (string.IsNullOrWhiteSpace(configured) ? DefaultApiBase : configured.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// The MAC address of the first operational network interface that is not loopback, or ""
        /// when there is none.
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                return nic?.GetPhysicalAddress().ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The stored activation when it belongs to this machine, is active and has not expired;
        /// otherwise null.
        /// </summary>
        public static StoredLicenseActivation ReadValidActivation()
        {
            try
            {
                if (!File.Exists(StorePath))
                    return null;
                var activation = JsonSerializer.Deserialize<StoredLicenseActivation>(File.ReadAllText(StorePath));
                if (activation == null ||
                    !string.Equals(activation.DeviceAddress, GetMachineId(), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(activation.Status, "active", StringComparison.OrdinalIgnoreCase) ||
                    (activation.ExpiresAt.HasValue && activation.ExpiresAt.Value <= DateTimeOffset.UtcNow))
                    return null;
                return activation;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never throws: an unreachable server or an unreadable answer gives a failed result with a
        /// readable message.
        /// </summary>
        public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
        {
            string machineId = GetMachineId();
            var request = new LicenseActivationRequest
            {
                LicenseKey = licenseKey ?? "",
                Product    = ProductId,
                MacAddress = machineId,
                AppVersion = AppVersion(),
            };

            LicenseApiResponse response;
            try
            {
                response = await PostAsync("/activate", request);
            }
            catch (JsonException)
            {
                return Failed("The licence server sent an answer that could not be read. Please try again later.");
            }
            catch (Exception)
            {
                return Failed("The licence server could not be reached. Check your internet connection and try again.");
            }

            if (response == null)
                return Failed("The licence server sent an answer that could not be read. Please try again later.");
            if (!response.Success || response.License == null)
                return Failed(string.IsNullOrWhiteSpace(response.Message) ? "The licence key was not accepted." : response.Message);

            try
            {
                var activation = new StoredLicenseActivation { DeviceAddress = machineId };
                Refresh(activation, response.License);
                Store(activation);
                return new LicenseActivationResult
                {
                    Success    = true,
                    Message    = string.IsNullOrWhiteSpace(response.Message) ? "Licence activated." : response.Message,
                    Activation = activation,
                };
            }
            catch (Exception ex)
            {
                return Failed("The licence could not be saved on this computer: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the server about the stored activation: confirmed refreshes and keeps it, refused
        /// deletes it, and an unreachable server leaves the stored one in force.
        /// </summary>
        public async Task<StoredLicenseActivation> ValidateStoredLicenseAsync()
        {
            var stored = ReadValidActivation();
            if (stored == null)
                return null;

            LicenseApiResponse response;
            try
            {
                response = await PostAsync("/validate", new LicenseValidationRequest
                {
                    LicenseKey = stored.LicenseKey,
                    Product    = ProductId,
                    MacAddress = stored.DeviceAddress,
                });
            }
            catch (Exception)
            {
                return ReadValidActivation();
            }
            if (response == null)
                return ReadValidActivation();

            if (!response.Success || response.License == null)
            {
                File.Delete(StorePath);
                return null;
            }

            Refresh(stored, response.License);
            Store(stored);
            return ReadValidActivation();
        }

        private static async Task<LicenseApiResponse> PostAsync<T>(string endpoint, T body)
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var answer = await Http.PostAsync(ApiBase + endpoint, content);
            // A refusal may come with an error status; its body still carries the server's message.
            string json = await answer.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<LicenseApiResponse>(json);
        }

        private static void Refresh(StoredLicenseActivation activation, LicenseInfo license)
        {
            activation.LicenseKey      = license.LicenseKey;
            activation.LicenseName     = license.LicenseName;
            activation.LicenseType     = license.LicenseType;
            activation.ProductSlug     = license.ProductId;
            activation.Status          = license.Status;
            activation.ActivationCount = license.ActivationCount;
            activation.DeviceLimit     = license.MaxDevices;
            activation.ExpiresAt       = DateTimeOffset.TryParse(license.ExpiresAt, out var expires) ? expires : (DateTimeOffset?)null;
            activation.ServerValidatedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            activation.LastVerifiedAtUtc            = DateTimeOffset.UtcNow;
        }

        private static void Store(StoredLicenseActivation activation)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(activation));
        }

        private static LicenseActivationResult Failed(string message)
            => new LicenseActivationResult { Success = false, Message = message };

        private static string AppVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
        }
    }
}
