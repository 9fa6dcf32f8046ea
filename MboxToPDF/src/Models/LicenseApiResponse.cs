/*
 * Shapes for deserializing a license server reply with System.Text.Json: a success flag, a
 * message, and an optional nested license record whose keys are snake_case, unlike the envelope's
 * camelCase.
 */
namespace MboxToPDF.Models
{
    public sealed class LicenseApiResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Nullable, so a reply without a "license" object leaves this null; check it before
        /// reading fields.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("license")]
        public LicenseInfo? License { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }

    public sealed class LicenseInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("license_name")]
        public string LicenseName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("license_type")]
        public string LicenseType { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = "";

        /// <summary>
        /// Plain ints stay 0 when the JSON omits them.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("max_devices")]
        public int MaxDevices { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("activation_count")]
        public int ActivationCount { get; set; }

        /// <summary>
        /// Kept as a nullable raw string, not a date type, so a missing or null "expires_at" stays
        /// null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("product_id")]
        public string ProductId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("issued_at")]
        public string IssuedAt { get; set; } = "";
    }
}
