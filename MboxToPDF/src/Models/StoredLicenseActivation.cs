/*
 * Locally kept copy of an activated license, with the server's details and two timestamps.
 */
using System;

namespace MboxToPDF.Models
{
    public sealed class StoredLicenseActivation
    {
        public string LicenseKey { get; set; } = "";
        public string LicenseName { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public string ProductSlug { get; set; } = "";
        public string Status { get; set; } = "";
        public int ActivationCount { get; set; }
        public int DeviceLimit { get; set; }
        public string DeviceAddress { get; set; } = "";
        /// <summary>
        /// Nullable, so an activation without a known expiry holds null.
        /// </summary>
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// Held as Unix seconds, unlike LastVerifiedAtUtc, which is a DateTimeOffset.
        /// </summary>
        public long ServerValidatedAtUnixSeconds { get; set; }
        public DateTimeOffset LastVerifiedAtUtc { get; set; }
    }
}
