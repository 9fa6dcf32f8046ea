/*
 * Opens a browser page for an install or uninstall event, with a token built from the machine ID,
 * the product ID and the assembly version. The token joins the three with '|' and XORs the UTF-8
 * bytes with the key bytes, repeating the key. It then encodes the result as URL-safe Base64
 * without padding. The token forms the whole query string of the page URL.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace MboxToPDF
{
    /// <summary>
    /// Product-specific telemetry for MboxToPDF.
    /// Opens the install/uninstall page with a short product token.
    /// </summary>
    internal static class SelnoToTelemetry
    {
        private const string SecretKey = "YOUR_TELEMETRY_KEY";
        private const string BaseUrl = "https://crm.selnoto.example";
        private const string ProductId = "mbox-to-pdf";

        public static void OpenInstallPage()
        {
            OpenPage("install");
        }

        public static void OpenUninstallPage()
        {
            OpenPage("uninstall");
        }

        private static void OpenPage(string eventName)
        {
            // The machine ID comes from LicenseService and may be blank, which GenerateShortToken
            // handles.
            string token = LicenseService.GetMachineId();
            string version = GetProductVersion();

            string shortToken = GenerateShortToken(token, ProductId, version);

            string url = $"{BaseUrl}/{eventName}?{shortToken}";

            // UseShellExecute makes the OS open the URL with the default handler. Without it,
            // Process.Start would treat the URL as an executable to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        internal static string GenerateShortToken(string machineToken, string productId, string version)
        {
            // A blank machine ID is replaced by 16 hex digits from a new GUID, so such calls give
            // a different token each time.
            if (string.IsNullOrWhiteSpace(machineToken))
            {
                Guid guid = Guid.NewGuid();
                machineToken = guid.ToString("N").Substring(0, 16);
            }

            // productId and version are trimmed, so they must be non-null, or Trim throws.
            string data = $"{machineToken.Trim()}|{productId.Trim()}|{version.Trim()}";
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(SecretKey);

            byte[] encrypted = new byte[dataBytes.Length];
            for (int i = 0; i < dataBytes.Length; i++)
            {
                // Key bytes are reused by index modulo the key length, so the output is exactly as
                // long as the data.
                encrypted[i] = (byte)(dataBytes[i] ^ keyBytes[i % keyBytes.Length]);
            }

            string base64 = Convert.ToBase64String(encrypted);
            // '+' and '/' become '-' and '_' and the '=' padding is dropped, so the token can sit
            // in a URL unescaped.
            return base64.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        private static string GetProductVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version v = assembly.GetName().Version;
            // Only major, minor and build are used. A missing version yields "1.0.0".
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
        }
    }
}
