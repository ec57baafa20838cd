/*
 * Sends firmware images and admin password changes to devices over HTTP. UploadFile and
 * SetNewAdminPassword first read a time string from the first address's login page. They then
 * start a background task that handles every address in turn and appends progress lines to the
 * shared UploadStatus. An upload posts the file in 500-byte fragments to the about page, and each
 * reply says the device state and which fragment to send next. A reboot command follows, then the
 * device is polled until it answers again. Each request carries a cookie built by SecurityHandler
 * from the password and that time string, in one of two formats.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Collections.Generic;
using FirmwareUpdaterTcp.Container;

namespace FirmwareUpdaterTcp
{
    public class HtmlFileUploader
    {
        /// <summary>
        /// Replaced on every UploadFile call and never awaited, so callers learn of progress and
        /// errors only through the status object.
        /// </summary>
        private Task task;
        /// <summary>
        ///  uploads the content of the file to the server as multipart form
        /// </summary>
        /// <param name="filePath">choosen file for upload</param>
        /// <param name="adminPassword">Admin Password for uploadaccess</param>
        public void UploadFile(List<string> adresses, int port, string filePath, string adminPassword, UploadStatus status, bool setAdminPassword, string newAdminPassword)
        {
            // The time string comes from the first address only and is reused for all addresses;
            // if the login page has no time line, this throws before any task starts.
            var unixTimeStampString = GetUnixTimeString(adresses.First(), port);
            if(unixTimeStampString == null)
                throw new Exception("Unable to connect to device");

            // Cleared before the task starts, so the status list shows only this run's lines.
            status.Status.Clear();
            task = new Task(() => UploadFileTask(adresses, port, filePath, adminPassword, unixTimeStampString, status, setAdminPassword, newAdminPassword));
            task.Start();
        }

        /// <summary>
        /// Works like UploadFile, but only changes the password; it returns as soon as the task
        /// starts.
        /// </summary>
        public void SetNewAdminPassword(List<string> adresses, int port, string adminPassword, string newAdminPassword, UploadStatus status)
        {
            var unixTimeStampString = GetUnixTimeString(adresses.First(), port);
            if (unixTimeStampString == null)
                throw new Exception("Unable to connect to device");

            status.Status.Clear();
            var setAdminPasswordTask = new Task(() => SetNewAdminPasswordTask(adresses, port, adminPassword, unixTimeStampString, newAdminPassword, status));
            setAdminPasswordTask.Start();
        }

        /// <summary>
        /// Addresses are handled independently: a failure is logged to the status and the loop goes
        /// on to the next address.
        /// </summary>
        private void SetNewAdminPasswordTask(List<string> adresses, int port, string adminPassword, string unixTimeStampString, string newAdminPassword, UploadStatus status)
        {
            foreach (var address in adresses)
            {
                try
                {
                    status.Progress = 0;
                    status.Status.Add("Set admin password for " + address);
                    SetAdminPassword(address, port, adminPassword, unixTimeStampString, newAdminPassword);
                    status.Status.Add("OK " + address + " : Password set");
                }
                catch (Exception ex)
                {
                    status.Status.Add("Error " + address + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// For each address, this reads the file, sends every fragment, reboots the device and
        /// waits for it to answer. After all addresses, it can also set a new admin password.
        /// </summary>
        private void UploadFileTask(List<string> adresses, int port, string filePath, string adminPassword, string unixTimeStampString, UploadStatus status, bool setAdminPassword, string newAdminPassword)
        {
            byte[] fileData;
            DeviceInformations deviceInfos = null;
            foreach (var address in adresses)
            {
                status.Progress = 0;
                status.Status.Add("Upload started for " + address);
                try
                {
                    // The file is read again for every address.
                    using (var binaryReader = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        fileData = new byte[binaryReader.BaseStream.Length];
                        binaryReader.Read(fileData, 0, fileData.Length);
                    }

                    var fragmentNumber = 0;
                    // The count rounds up: a 1234-byte file gives 2 + 1 = 3 fragments of 500, 500
                    // and 234 bytes. An empty file gives 0, so the device goes straight to reboot.
                    var fragmentCount = fileData.Length / 500;
                    if (fileData.Length % 500 != 0)
                        fragmentCount++;

                    // The first reply picks the fragment framing and cookie format; later replies
                    // to fragments replace it.
                    deviceInfos = GetDeviceInformations(address, port, adminPassword);
                    while (fragmentNumber < fragmentCount)
                    {
                        var filePos = fragmentNumber * 500;
                        var fragmentLength = fileData.Length - filePos;
                        if (fragmentLength > 500)
                            fragmentLength = 500;

                        var request = (HttpWebRequest)WebRequest.Create("http://" + address + ":" + port.ToString() + "/about.shtml");
                        request.Method = "POST";
                        request.ContentType = "multipart/form-data";

                        //new firmware versions to check
                        if (deviceInfos.FirmwareVersion > 2.0)
                            request.ContentLength = fragmentLength + 6;
                        else
                            request.ContentLength = fragmentLength + 4;

                        // The device type reported on the about page selects which of the two
                        // cookie formats is sent.
                        if (deviceInfos.Type == "MBUS_Logger")
                            request.Headers["Cookie"] = SecurityHandler.GenerateMBusCookiePasswordString(adminPassword, unixTimeStampString);
                        else
                            request.Headers["Cookie"] = SecurityHandler.GenerateCookiePasswordString(adminPassword, unixTimeStampString);


                        // The body is CR LF, then the fragment number high byte first, then the
                        // data. Fragment 258, for example, gives 0x01 0x02. The ContentLength set
                        // above equals this length, plus 2 when a sum is appended.
                        var buffer = new byte[fragmentLength + 4];
                        buffer[0] = 0x0D;
                        buffer[1] = 0x0A;
                        buffer[2] = (byte)(fragmentNumber >> 8);
                        buffer[3] = (byte)(fragmentNumber & 0xFF);
                        Buffer.BlockCopy(fileData, filePos, buffer, 4, fragmentLength);

                        if (deviceInfos.FirmwareVersion > 2.0)
                        {
                            // The ushort sum wraps: 300 bytes of 0xFF total 76500, which is stored
                            // as 76500 - 65536 = 10964. BitConverter writes it in the host's byte
                            // order.
                            UInt16 fragmentSum = 0;
                            foreach (var c in fileData.Skip(filePos).Take(fragmentLength).ToArray())
                                fragmentSum += c;
                            var fragmentSumBytes = BitConverter.GetBytes(fragmentSum);           
                            buffer = buffer.Concat(fragmentSumBytes).ToArray();
                        }

                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(buffer, 0, buffer.Length);
                        }

                        // If sending or parsing throws, fragmentNumber is unchanged, so the loop
                        // sends the same fragment again.
                        try
                        {
                            var response = request.GetResponse();
                            deviceInfos = ParseAboutPage(response.GetResponseStream());

                            switch (deviceInfos.UploadState)
                            {
                                // The return leaves the whole task, so later addresses and the
                                // password step are skipped.
                                case FirmwareUploadState.Upload_SDCardError:
                                    status.Status.Add("Device SD Card Error");
                                    status.Status.Add("Error updating device");
                                    status.Progress = 0;
                                    return;
                                case FirmwareUploadState.Upload_Ok:
                                    // Progress uses the fragment just sent: fragment 1 of 3 shows
                                    // 33.
                                    status.Progress = (fragmentNumber * 100) / fragmentCount;
                                    break;
                                case FirmwareUploadState.Upload_CRC_Error_Retry:
                                    //current fragement will be resend by the webclient
                                    break;
                                case FirmwareUploadState.Upload_Missing_Fragment:
                                    break;
                            }

                            // A nonzero NextFragmentNumber makes the device pick the next
                            // fragment. Zero, which the one-field status format always gives,
                            // moves on by one.
                            if (deviceInfos.NextFragmentNumber != 0)
                                fragmentNumber = deviceInfos.NextFragmentNumber;
                            else
                                fragmentNumber++;
                        }
                        catch
                        {
                            //in case of crc error or mising fragment the server aborts the connection
                        }
                    }

                    status.Status.Add("Upload finish");
                    status.Status.Add("Rebooting device...");
                    var rebootRequest = (HttpWebRequest)WebRequest.Create("http://" + address + ":" + port.ToString() + "/about.shtml");
                    rebootRequest.Method = "POST";
                    rebootRequest.ContentType = "multipart/form-data";
                    rebootRequest.ContentLength = 4;

                    if (deviceInfos.Type == "MBUS_Logger")
                        rebootRequest.Headers["Cookie"] = SecurityHandler.GenerateMBusCookiePasswordString(adminPassword, unixTimeStampString);
                    else
                        rebootRequest.Headers["Cookie"] = SecurityHandler.GenerateCookiePasswordString(adminPassword, unixTimeStampString);


                    // The reboot body keeps the CR LF prefix and puts 0xDD 0xDD in the
                    // fragment-number place, with no data.
                    var rebootBuffer = new byte[4];
                    rebootBuffer[0] = 0x0D;
                    rebootBuffer[1] = 0x0A;
                    rebootBuffer[2] = 0xDD; //programming
                    rebootBuffer[3] = 0xDD; //programming

                    using (var stream = rebootRequest.GetRequestStream())
                    {
                        stream.Write(rebootBuffer, 0, rebootBuffer.Length);
                    }
                    // The token is shared with the countdown task; cancelling it makes that task
                    // post its finish line and stop.
                    CancellationTokenSource cancelationTokenSource = new CancellationTokenSource();
                    var timerTask = new Task(() => UpdateFirmwareProgrammingTimeTask(status, cancelationTokenSource.Token));
                    timerTask.Start();
                    // There is a 10 s wait, then up to 24 polls 10 s apart, so the device has
                    // about 250 s to answer.
                    Thread.Sleep(10000);
                    for (var i = 0; i < 24; i++)
                    {
                        try
                        {
                            Thread.Sleep(10000);
                            // A poll that throws means the device is still down and is retried.
                            // Compared with the last about-page reply from the upload, the first
                            // successful poll only decides which message is shown.
                            var deviceInfosAfterUpgrade = GetDeviceInformations(address, port, adminPassword);
                            if (deviceInfos != null && deviceInfosAfterUpgrade.FirmwareVersion != deviceInfos.FirmwareVersion)
                            {
                                cancelationTokenSource.Cancel();
                                status.Status.Add("Device up: Firmware V" + deviceInfosAfterUpgrade.FirmwareVersion  + " loaded.");
                                status.Progress = 0;
                                break;
                            }
                            cancelationTokenSource.Cancel();
                            status.Status.Add("Device up: Firmware Version is the same as the old one: V" + deviceInfosAfterUpgrade.FirmwareVersion);
                            status.Progress = 0;
                            break;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    // No successful poll leaves the token uncancelled. The exception is logged by
                    // the catch below, and the countdown runs until its own time ends.
                    if (!cancelationTokenSource.IsCancellationRequested)
                        throw new Exception("Device not up again after reboot");
                }
                catch (Exception ex)
                {
                    status.Status.Add("Error " + address + ": " + ex.Message);
                }
            }
            // The password change runs once after all addresses, with a new time string instead of
            // the one fetched before the uploads.
            if (setAdminPassword)
            {
                try
                {
                    unixTimeStampString = GetUnixTimeString(adresses.First(), port);
                    if (unixTimeStampString == null)
                        throw new Exception("Unable to connect to device");
                    SetNewAdminPasswordTask(adresses, port, adminPassword, unixTimeStampString, newAdminPassword, status);
                }
                catch (Exception ex)
                {
                    status.Status.Add("Error " + adresses.First() + ": " + ex.Message);
                }
            }
        }


        /// <summary>
        /// /updates the remaining upgrade time
        /// </summary>
        /// <param name="status">Shared status informations</param>
        private void UpdateFirmwareProgrammingTimeTask(UploadStatus status, CancellationToken cancelationToken)
        {
            // This counts down from 240 s once per second. Each line replaces the previous one, so
            // the list holds a single countdown line; 125 s shows "2 min 5s left".
            var statusTime = 4 * 60;
            string programmingString = "Device programming firmware";
            while (statusTime >= 0)
            {
                // Cancellation swaps the countdown line for a finish line.
                if (cancelationToken.IsCancellationRequested)
                {
                    status.Status.Remove(programmingString);
                    programmingString = "Device programming firmware finish";
                    status.Status.Add(programmingString);
                    return;
                }
                TimeSpan t = new TimeSpan(0,0,statusTime);
                status.Status.Remove(programmingString);
                programmingString = "Device programming firmware (" + t.Minutes + " min " + t.Seconds + "s left)";
                status.Status.Add(programmingString);
                Thread.Sleep(1000);
                statusTime--;
            }
        }

        /// <summary>
        /// This fetches its own time string, then tries the standard cookie. Any failure, including
        /// a wrong password or a parse timeout, leads to one more try with the MBus cookie.
        /// Exceptions from that try reach the caller.
        /// </summary>
        public DeviceInformations GetDeviceInformations(string address, int port, string adminPassword)
        {
            var unixTimeStampString = GetUnixTimeString(address, port);
            DeviceInformations deviceInfos = null;
            Exception exception = null;

            if (unixTimeStampString == null)
                throw new Exception("Unable to connect to device");

            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://" + address + ":" + port.ToString() + "/about.shtml");
                request.Headers["Cookie"] = SecurityHandler.GenerateCookiePasswordString(adminPassword, unixTimeStampString);

                var response = request.GetResponse();
                var responseStream = response.GetResponseStream();
                deviceInfos = ParseAboutPage(responseStream);
            }
            catch (Exception ex){exception = ex;}

            //in case of mbus get informations again with mbus protokoll
            if (exception != null)
            {
                var request = (HttpWebRequest) WebRequest.Create("http://" + address + ":" + port.ToString() + "/about.shtml");
                request.Headers["Cookie"] = SecurityHandler.GenerateMBusCookiePasswordString(adminPassword, unixTimeStampString);

                var response = request.GetResponse();
                var responseStream = response.GetResponseStream();
                deviceInfos = ParseAboutPage(responseStream);
            }

            return deviceInfos;
        }

        /// <summary>
        /// The page is read as four lines: type, version, name and state. A first line that is an
        /// HTML doctype means the login page came back, so the password is treated as wrong.
        /// </summary>
        private DeviceInformations ParseAboutPageTask(Stream responseStream)
        {
            var deviceInfos = new DeviceInformations();
            using (var reader = new StreamReader(responseStream))
            {
                var type = reader.ReadLine();
                if (type.StartsWith("<!DOCTYPE HTML PUBLIC"))
                    throw new Exception("Device login failed. The password is wrong");

                deviceInfos.Type = type;

                var versionString = reader.ReadLine();
                // A comma decimal is accepted: "2,1" becomes "2.1" and is parsed with the
                // invariant culture as 2.1.
                versionString = versionString.Replace(",", ".");
                deviceInfos.FirmwareVersion = float.Parse(versionString, System.Globalization.CultureInfo.InvariantCulture);

                deviceInfos.Name = reader.ReadLine();

                var state = reader.ReadLine();
                var states = state.Split(' ');
                // The state line is either "code next" (for example "0 17", which gives next
                // fragment 17) or a bare code.
                if (states.Count() == 2)
                {
                    deviceInfos.UploadState = (FirmwareUploadState)int.Parse(states[0]);
                    deviceInfos.NextFragmentNumber = int.Parse(states[1]);
                }
                else
                {//old format
                    deviceInfos.UploadState = (FirmwareUploadState)int.Parse(state);
                    deviceInfos.NextFragmentNumber = 0; //old format
                }
            }
            return deviceInfos;
        }

        /// <summary>
        /// This posts the new password with security enabled, through the one-retry wrapper.
        /// </summary>
        private void SetAdminPassword( string address, int port, string adminPassword, string unixTimeStampString, string newAdminPassword)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("AdPw", newAdminPassword);
            parameters.Add("secEnable", "1");
            SendHtmlPost(address, port, adminPassword, unixTimeStampString, parameters);
        }

        /// <summary>
        /// Parsing runs on a task that is checked every 100 ms, up to 100 times, which is about 10
        /// s. A faulted task rethrows its inner exception, so callers see the parser's own message,
        /// such as the wrong-password one.
        /// </summary>
        private DeviceInformations ParseAboutPage(Stream responseStream)
        {
            DeviceInformations deviceInfos = null;
            var deviceInfoTask =
                new Task(() => deviceInfos = ParseAboutPageTask(responseStream));
            deviceInfoTask.Start();

            for (int i = 0; i < 100; i++)
            {
                if (deviceInfos != null)
                    return deviceInfos;

                if (deviceInfoTask.IsFaulted)
                {
                    if (deviceInfoTask.Exception != null)
                    {
                        if (deviceInfoTask.Exception.InnerException != null)
                            throw deviceInfoTask.Exception.InnerException;
                    }
                    throw new Exception("Get About Page timeout");
                }
                Thread.Sleep(100);
            }

            throw new Exception("Get About Page timeout");
        }
        
        /// <summary>
        /// This returns the text between the first two single quotes on the login-page line that
        /// starts with "var time =". For example, "var time = '12345';" gives "12345". If no such
        /// line is found, it returns null.
        /// </summary>
        private string GetUnixTimeString(string address, int port)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri("http://" + address + ":" + port.ToString() + "/login.shtml"));  
            var response = request.GetResponse();
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (line.StartsWith("var time ="))
                    {
                        var startIndex = line.IndexOf('\'');
                        return line.Substring(line.IndexOf('\'') + 1, line.IndexOf('\'',startIndex + 1) - startIndex - 1);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A failed post is retried once after 1 s; a second failure reaches the caller.
        /// </summary>
        private void SendHtmlPost(string address, int port, string adminPassword, string unixTimeStampString, Dictionary<string,string> postValues)
        {
            try 
            {
                SendHtmlPostInternal(address, port, adminPassword, unixTimeStampString, postValues);
            }
            catch (Exception)
            {
                //sleep and try again
                Thread.Sleep(1000);
                SendHtmlPostInternal(address, port, adminPassword, unixTimeStampString, postValues);
            }
        }

        /// <summary>
        /// This posts a URL-encoded form to the datetime page. The cookie is always in the standard
        /// format and is sent only when a password is given.
        /// </summary>
        private void SendHtmlPostInternal(string address, int port, string adminPassword,  string unixTimeStampString, Dictionary<string,string> postValues)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://" + address + ":" + port.ToString() + "/datetime.shtml");
            if (!string.IsNullOrEmpty(adminPassword))
                request.Headers["Cookie"] = SecurityHandler.GenerateCookiePasswordString(adminPassword, unixTimeStampString);

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            string postString = string.Empty;

            // Each pair ends with "&", so { AdPw: "a b", secEnable: "1" } gives
            // "AdPw=a+b&secEnable=1&".
            foreach(var nameValue in postValues)
                postString += nameValue.Key + "=" + WebUtility.UrlEncode(nameValue.Value) + "&";

            var byteArray = Encoding.UTF8.GetBytes(postString);
            request.ContentLength = byteArray.Length;
            var stream = request.GetRequestStream();
            stream.Write(byteArray, 0, byteArray.Length);
            stream.Close();

            // The response body is read to the end and then discarded.
            var response = request.GetResponse();
            var reader = new StreamReader(response.GetResponseStream());
            var result = reader.ReadToEnd();
            response.Close();
            reader.Close();
        }

    }
}
