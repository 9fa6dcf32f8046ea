/*
 * JSON body for a license activation call, with camelCase property names set by System.Text.Json
 * attributes.
 */
namespace MboxToPDF.Models
{
    public sealed class LicenseActivationRequest
    {
        /// <summary>
        /// Every string property defaults to empty, so an unset field serializes as "" rather than
        /// null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("product")]
        public string Product { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("macAddress")]
        public string MacAddress { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = "";
    }
}
