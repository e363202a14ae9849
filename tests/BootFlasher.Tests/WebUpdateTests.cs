/*
 * Tests the web update against a local TLS site served from a temporary folder, reached by
 * pointing the process-wide default web proxy at the site's port. Each test gets its own temporary
 * root holding the site's folders and the local user folders. The constructor trusts only the site
 * certificate, and Dispose restores the proxy, clears that callback and deletes the root. Update
 * runs the update into the local folders, and Site writes a site file with a chosen modification
 * time so that copied times can be checked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BootFlasher.Tests
{
    public class WebUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test a separate
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "bfweb_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved because tests replace the global default proxy; Dispose puts it back.
        /// </summary>
        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

        public WebUpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "site", "Source_Files"));
            Directory.CreateDirectory(Path.Combine(root, "site", "Default_Prog_Files"));
            Directory.CreateDirectory(Path.Combine(root, "UserData", "Default_Prog_Files"));
            Directory.CreateDirectory(Path.Combine(root, "Source_Files"));
            // The stand-in site's self-signed certificate is trusted, and only it.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == FirmwareSite.Site.Certificate.GetCertHashString();
        }

        public void Dispose()
        {
            // Restores global state so that later tests in the process are unaffected.
            WebRequest.DefaultWebProxy = proxy;
            ServicePointManager.ServerCertificateValidationCallback = null;
            Directory.Delete(root, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so the site can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Update()
        {
            // Paths are joined with backslashes, so this helper expects Windows separators.
            return new WebUpdate().update_from_web(root + @"\UserData", root + @"\Source_Files", root + @"\UserData\Default_Prog_Files");
        }

        private void Site(string folder, string name, string text, DateTime time)
        {
            string file = Path.Combine(root, "site", folder, name);
            File.WriteAllText(file, text);
            // Set after writing, because the write itself would update the time.
            File.SetLastWriteTime(file, time);
        }

        [Fact]
        public void Update_downloads_new_files_with_their_times_and_drops_unlisted_defaults()
        {
            DateTime time = new DateTime(2024, 7, 4, 15, 30, 5);
            Site("Source_Files", "LOADER.S19.txt", "S9030000FC\n", time);
            // An older time and a longer body show that each file keeps its own time.
            Site("Source_Files", "CATA.S37.txt", new string('0', 1200), time.AddDays(-200));
            Site("Default_Prog_Files", "Sourcelist.txt", "LOADER.S19\nCATA.S37\n", time);
            // Not in the site listing, so the update must delete it.
            File.WriteAllText(Path.Combine(root, "UserData", "Default_Prog_Files", "Old.txt"), "gone");
            int port = FreePort();
            TcpListener site = FirmwareSite.Site.Start(Path.Combine(root, "site"), port);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            try
            {
                // The site's .txt suffix is dropped locally, so LOADER.S19.txt arrives as
                // LOADER.S19.
                Assert.StartsWith("All files are up to date.\n\n2 Source Files Written\n1 Default Files Written", Update());
                Assert.Equal("S9030000FC\n", File.ReadAllText(Path.Combine(root, "Source_Files", "LOADER.S19")));
                Assert.Equal(time, File.GetLastWriteTime(Path.Combine(root, "Source_Files", "LOADER.S19")));
                Assert.Equal(time.AddDays(-200), File.GetLastWriteTime(Path.Combine(root, "Source_Files", "CATA.S37")));
                Assert.Equal(new[] { Path.Combine(root, "UserData", "Default_Prog_Files", "Sourcelist.txt") },
                    Directory.GetFiles(Path.Combine(root, "UserData", "Default_Prog_Files")));

                // Local times now match the site's, so a second run writes nothing.
                Assert.StartsWith("All files are up to date.\n\n0 Source Files Written\n0 Default Files Written", Update());
            }
            finally
            {
                site.Stop();
            }
        }

        [Fact]
        public void Update_without_a_site_or_its_default_listing_fails_to_connect()
        {
            int port = FreePort();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);

            // No site is listening on the port yet, so the connection fails.
            Assert.StartsWith("Failed to Connect to Website", Update());

            // The source files come, then the default listing is missing.
            Site("Source_Files", "LOADER.S19.txt", "S9030000FC\n", DateTime.Now);
            Directory.Delete(Path.Combine(root, "site", "Default_Prog_Files"));
            TcpListener site = FirmwareSite.Site.Start(Path.Combine(root, "site"), port);
            try
            {
                Assert.StartsWith("Failed to Connect to Website", Update());
                // Source files are fetched before the default listing, so they remain even though
                // the run reports a failure.
                Assert.True(File.Exists(Path.Combine(root, "Source_Files", "LOADER.S19")));
            }
            finally
            {
                site.Stop();
            }
        }
    }
}
