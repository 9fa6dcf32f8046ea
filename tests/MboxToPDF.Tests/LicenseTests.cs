/*
 * Runs LicenseService activation against a licence server started in-process on a free loopback
 * port, and against a port where nothing listens. The service is pointed at each one through the
 * MBOXTOPDF_LICENSE_API environment variable, which is cleared in a finally block. Since the
 * variable belongs to the whole process, a test that left it set would redirect later ones. The
 * tests also check that an absence of stored data reads as not activated, and that
 * SelnoToTelemetry.GenerateShortToken is URL-safe, ignores surrounding spaces in its first
 * argument and changes with the version.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// The licence and the telemetry token. No test writes a stored activation, so every test
    /// runs as an unlicensed copy.
    /// </summary>
    public class LicenseTests
    {
        /// <summary>
        /// Where an activation would be written; the refusal tests assert it never appears.
        /// </summary>
        private static readonly string StoredLicence = Path.Combine(TestSupport.AppDataFolder, "license.json");

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port. Its number is read and the listener
        /// stopped, so the port is free for the caller.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task A_well_formed_key_is_refused_by_the_licence_server_and_nothing_is_stored()
        {
            string address = $"http://127.0.0.1:{FreePort()}/";
            // The server is disposed at the end of the test through the using declaration.
            using var server = LicenseServer.Program.Start(address);
            Environment.SetEnvironmentVariable("MBOXTOPDF_LICENSE_API", address);
            try
            {
                var result = await new LicenseService().ActivateAsync("WU-AB12C-D34EF-GH56I-JK78L");

                Assert.False(result.Success);
                // The message returned is the server's own refusal text, passed through unchanged.
                Assert.Equal(LicenseServer.Program.RefusalMessage, result.Message);
                Assert.Null(result.Activation);
                Assert.False(File.Exists(StoredLicence));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MBOXTOPDF_LICENSE_API", null);
            }
        }

        [Fact]
        public async Task An_unreachable_licence_server_gives_a_readable_refusal()
        {
            // The listener from FreePort is already stopped, so nothing answers on this port.
            Environment.SetEnvironmentVariable("MBOXTOPDF_LICENSE_API", $"http://127.0.0.1:{FreePort()}");
            try
            {
                var result = await new LicenseService().ActivateAsync("WU-AB12C-D34EF-GH56I-JK78L");

                Assert.False(result.Success);
                // A connection failure comes back as a failed result whose message contains "could
                // not be reached", not as an exception.
                Assert.Contains("could not be reached", result.Message);
                Assert.False(File.Exists(StoredLicence));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MBOXTOPDF_LICENSE_API", null);
            }
        }

        [Fact]
        public async Task Nothing_stored_means_not_activated()
        {
            // The synchronous read and the async validation both return null when no licence file
            // exists.
            Assert.Null(LicenseService.ReadValidActivation());
            Assert.Null(await new LicenseService().ValidateStoredLicenseAsync());
        }

        [Fact]
        public void The_telemetry_token_is_url_safe_and_stable_for_one_machine()
        {
            string token = SelnoToTelemetry.GenerateShortToken("AABBCCDDEEFF", "mbox-to-pdf", "3.0.0");

            // Spaces around the first argument don't change the token, so it is trimmed before
            // use.
            Assert.Equal(token, SelnoToTelemetry.GenerateShortToken(" AABBCCDDEEFF ", "mbox-to-pdf", "3.0.0"));
            // Only letters, digits, underscore and hyphen appear, so the token can sit in a URL
            // unescaped.
            Assert.Matches("^[A-Za-z0-9_-]+$", token);
            Assert.NotEqual(token, SelnoToTelemetry.GenerateShortToken("AABBCCDDEEFF", "mbox-to-pdf", "3.0.1"));
            // An empty first argument gives a different token on each call, unlike a real one,
            // which is stable.
            Assert.NotEqual(SelnoToTelemetry.GenerateShortToken("", "mbox-to-pdf", "3.0.0"),
                            SelnoToTelemetry.GenerateShortToken("", "mbox-to-pdf", "3.0.0"));
        }
    }
}
