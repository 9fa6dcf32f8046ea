/*
 * JSON body for a license validation call; same key, product and macAddress fields as activation,
 * without appVersion.
 */
namespace MboxToPDF.Models
{
    public sealed class LicenseValidationRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("product")]
        public string Product { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("macAddress")]
        public string MacAddress { get; set; } = "";
    }
}
