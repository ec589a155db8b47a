/*
 * Tests the licence API client against a local server object that records each request it
 * receives. The first test posts a signed activation, rebuilds the HMAC-SHA256 signature from the
 * recorded method, timestamp and nonce headers and body hash, and turns the refused reply into a
 * licence snapshot. The second test checks that a blank bug report is rejected, then sends a
 * multipart report with a temporary log file and checks the file-hash header. Hex supplies the
 * lowercase digests both tests compare against.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LicenseServer;
using telretia.Security;
using Xunit;

namespace telretia.Core.Tests
{
    /// <summary>
    /// Shares the "Runtime statics" collection, so it runs one after another with the other tests
    /// that touch static state.
    /// </summary>
    [Collection("Runtime statics")]
    public class LicenseClientTests
    {
        /// <summary>
        /// The client is given the stand-in's address where it takes its base URL (the service
        /// credentials' Url). It signs the activation with the HMAC headers, and the stand-in's
        /// refusal becomes an inactive licence without features.
        /// </summary>
        [Fact]
        public void ActivationIsSignedAndTheRefusalGivesAnInactiveLicenceWithoutFeatures()
        {
            using (var server = new LicenseServerStandIn())
            using (var client = new LicenseApiClient(new SecretService.CredsDto
                {
                    Url = server.BaseUrl + "wp-json/aals/v1/",
                    ApiKey = "client-under-test",
                    Secret = "secret-under-test"
                }, TimeSpan.FromSeconds(20)))
            {
                var context = new LicenseClientContext { LicenseKey = "KEY-1", HasExplicitLicenseKey = true, UserIdentifier = "user-1" };
                ActivationResponse response = client.PostHmacAsync<LicenseRequest, ActivationResponse>(
                    "activate", LicenseRequestFactory.CreateLicenseRequest(context), CancellationToken.None).GetAwaiter().GetResult();

                // Single also checks that exactly one request was sent; it throws on zero or on
                // more.
                ReceivedRequest received = server.Requests.Single();
                Assert.Equal("POST", received.Method);
                Assert.Equal("/wp-json/aals/v1/activate", received.Path);
                Assert.Equal("client-under-test", received.Headers["X-Client-Key"]);
                Assert.Contains("\"KEY-1\"", received.BodyText);

                // The signature covers the route without /wp-json, the timestamp, the nonce and the
                // SHA-256 of the body that was sent.
                string bodyHash = Hex(SHA256.Create().ComputeHash(received.Body));
                string signed = string.Join("\n", "POST", "/aals/v1/activate", received.Headers["X-Timestamp"], received.Headers["X-Nonce"], bodyHash);
                // The key is the UTF-8 bytes of the secret, and the header must equal the Base64
                // of the HMAC over the newline-joined string.
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret-under-test")))
                    Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))), received.Headers["X-Signature"]);

                Assert.False(response.Success);
                Assert.Equal(403, response.HttpStatusCode);
                // Token may be null on a refusal, so a null access token is passed.
                LicenseService.LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(context, response, response.Token?.AccessToken);
                Assert.Equal(LicenseService.LicenseState.Inactive, snapshot.Status);
                Assert.False(snapshot.IsActive);
                // Passes when no feature is switched on, including when Features is empty.
                Assert.DoesNotContain(snapshot.Features, feature => feature.Value);
            }
        }

        /// <summary>
        /// A bug report is sent as multipart with the JSON payload and the log file, whose hash is
        /// signed and sent as X-File-SHA256; an empty text is refused before anything is sent.
        /// </summary>
        [Fact]
        public void BugReportCarriesTheLogAndIsRefused()
        {
            // Runs before any server exists, so this whitespace-only message can only be refused
            // on the client side.
            Assert.Equal("invalid_message", LicenseService.SendBugReportAsync("  ", true).GetAwaiter().GetResult().Code);

            // The 32-digit "N" Guid keeps the file name unique per run, and the finally block
            // deletes the file even when an assert fails.
            string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telretia-test-" + Guid.NewGuid().ToString("N") + ".log");
            System.IO.File.WriteAllText(log, "log line");
            try
            {
                // This base URL has no trailing slash, unlike the first test, yet the expected
                // path is the same.
                using (var server = new LicenseServerStandIn())
                using (var client = new LicenseApiClient(new SecretService.CredsDto { Url = server.BaseUrl + "wp-json/aals/v1", ApiKey = "k", Secret = "s" }, TimeSpan.FromSeconds(20)))
                {
                    var context = new LicenseClientContext { UserIdentifier = "user-1" };
                    ServerResponseBase response = client.PostMultipartHmacAsync<BugReportRequest, ServerResponseBase>(
                        "bugreport", LicenseRequestFactory.CreateBugReportRequest(context, "It fails."), log, CancellationToken.None).GetAwaiter().GetResult();

                    ReceivedRequest received = server.Requests.Single();
                    Assert.Equal("/wp-json/aals/v1/bugreport", received.Path);
                    Assert.StartsWith("multipart/form-data", received.Headers["Content-Type"]);
                    Assert.Contains("It fails.", received.BodyText);
                    Assert.Contains("log line", received.BodyText);
                    // WriteAllText writes UTF-8 without a byte order mark, so hashing the UTF-8
                    // bytes of "log line" gives the same bytes the file holds.
                    Assert.Equal(Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("log line"))), received.Headers["X-File-SHA256"]);
                    Assert.False(response.Success);
                    Assert.Equal("access_denied", response.Code);
                }
            }
            finally
            {
                System.IO.File.Delete(log);
            }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits; for example, 0x0A becomes "0a", so a
        /// 32-byte SHA-256 gives 64 characters.
        /// </summary>
        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    }
}
