using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FirmwareUpdaterTcp.Tests
{
    /// <summary>
    /// The control's jobs, through HtmlFileUploader as the control calls it, against the device
    /// stand-in started on a free loopback port.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>Runs the job with the port of a device stand-in whose admin password is "secret".</summary>
        private static void WithDevice(string type, string version, Action<int> job)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var device = new DeviceStandIn.DeviceStandIn(type, "Logger1", version, "secret");
            device.Start(port);
            try
            {
                job(port);
            }
            finally
            {
                // This runs even when the job fails an assertion, so the listener does not outlive
                // the test.
                device.Stop();
            }
        }

        /// <summary>Records every line that is added to the status list, as the view sees them.</summary>
        private static BlockingCollection<string> Lines(UploadStatus status)
        {
            var lines = new BlockingCollection<string>();
            ((INotifyCollectionChanged)status.Status).CollectionChanged += (sender, e) =>
            {
                // Only added items are recorded; events without NewItems, such as a clear, add
                // nothing.
                if (e.NewItems != null)
                    foreach (string line in e.NewItems)
                        lines.Add(line);
            };
            return lines;
        }

        private static void WaitFor(BlockingCollection<string> lines, string expected)
        {
            var seen = new List<string>();
            var end = DateTime.UtcNow.AddSeconds(60);
            string line;
            // Each wait is what remains of a 60-second deadline, clamped at zero because TryTake
            // throws on a negative timeout other than minus one millisecond. Unmatched lines are
            // kept for the failure message.
            while (lines.TryTake(out line, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.UtcNow).Ticks))))
            {
                // A matching line is consumed, so a second WaitFor for the same text needs a
                // second such line.
                if (line == expected)
                    return;
                seen.Add(line);
            }
            Assert.Fail("No line '" + expected + "' after: " + string.Join(" | ", seen));
        }

        [Theory]
        [InlineData("EMU TCP IP")]
        [InlineData("MBUS_Logger")]
        public void CheckReadsTheDeviceAndRefusesAWrongPassword(string type)
        {
            WithDevice(type, "2.1", port =>
            {
                var uploader = new HtmlFileUploader();
                var info = uploader.GetDeviceInformations("127.0.0.1", port, "secret");
                Assert.Equal(type, info.Type);
                Assert.Equal("Logger1", info.Name);
                Assert.Equal(2.1f, info.FirmwareVersion);

                // A wrong password surfaces as a plain Exception with exactly this message, for
                // both device types.
                var exception = Assert.Throws<Exception>(() => uploader.GetDeviceInformations("127.0.0.1", port, "wrong"));
                Assert.Equal("Device login failed. The password is wrong", exception.Message);
            });
        }

        [Theory]
        [InlineData("2.1", true)]
        [InlineData("2.0", false)] // no fragment sum, old state format
        public void UploadLoadsTheFirmwareAndThenSetsThePassword(string deviceVersion, bool setAdminPassword)
        {
            WithDevice("EMU TCP IP", deviceVersion, port =>
            {
                var status = new UploadStatus();
                var lines = Lines(status);
                var uploader = new HtmlFileUploader();
                // The file carries version 2.3. The last two arguments change the admin password
                // to newpw after the upload, but only when setAdminPassword is true.
                uploader.UploadFile(new List<string> { "127.0.0.1" }, port, DavFile.Write(2.3), "secret", status, setAdminPassword, "newpw");

                WaitFor(lines, "Device up: Firmware V2.3 loaded.");
                if (setAdminPassword)
                {
                    WaitFor(lines, "OK 127.0.0.1 : Password set");
                    // Logging in with the new password proves it was saved and also reads back the
                    // loaded version.
                    Assert.Equal(2.3f, uploader.GetDeviceInformations("127.0.0.1", port, "newpw").FirmwareVersion);
                }
            });
        }

        [Fact]
        public void UploadWithAWrongPasswordReportsTheError()
        {
            WithDevice("EMU TCP IP", "2.1", port =>
            {
                ProgressChangedEventHandler progressChanged = null;
                var status = new UploadStatus(ref progressChanged);
                var lines = Lines(status);
                new HtmlFileUploader().UploadFile(new List<string> { "127.0.0.1" }, port, DavFile.Write(2.3), "wrong", status, false, null);
                WaitFor(lines, "Error 127.0.0.1: Device login failed. The password is wrong");
            });
        }

        [Fact]
        public void SetPasswordReachesEveryAddressOfTheRange()
        {
            WithDevice("EMU TCP IP", "2.1", port =>
            {
                var status = new UploadStatus();
                var lines = Lines(status);
                var uploader = new HtmlFileUploader();
                uploader.SetNewAdminPassword(new List<string> { "127.0.0.2", "127.0.0.3" }, port, "secret", "new&pw+1", status);

                WaitFor(lines, "OK 127.0.0.2 : Password set");
                WaitFor(lines, "OK 127.0.0.3 : Password set");
                foreach (var address in new[] { "127.0.0.2", "127.0.0.3" })
                {
                    Assert.Equal("Logger1", uploader.GetDeviceInformations(address, port, "new&pw+1").Name);
                    // The old password is refused afterwards at each address.
                    Assert.Throws<Exception>(() => uploader.GetDeviceInformations(address, port, "secret"));
                }
            });
        }
    }
}
