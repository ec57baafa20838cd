/*
 * Stand-in for a data logger's built-in web server, not the device itself: it answers what
 * HtmlFileUploader sends (login time, about page, firmware fragments, reboot, new admin password)
 * on every loopback address from 127.0.0.1 to 127.0.0.8, each address a device of its own.
 *
 * mono DeviceStandIn.exe [--port 8080] [--type "EMU TCP IP"] [--name Logger] [--version 2.1] [--password secret]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
    public class DeviceStandIn
    {
        public const int Devices = 8;

        private const string LoginPage = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\">\n<html><head><script>\nvar time = '{0}';\n</script></head><body>Login</body></html>\n";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly string type, name, version, password;

        public DeviceStandIn(string type, string name, string version, string password)
        {
            this.type = type;
            this.name = name;
            this.version = version;
            this.password = password;
        }

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--port", "8080" }, { "--type", "EMU TCP IP" }, { "--name", "Logger" }, { "--version", "2.1" }, { "--password", "" } };
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            var port = int.Parse(options["--port"]);
            new DeviceStandIn(options["--type"], options["--name"], options["--version"], options["--password"]).Start(port);
            Console.WriteLine("Device stand-in '{0}' ({1}, V{2}) listening on http://127.0.0.1:{3}/ to http://127.0.0.{4}:{3}/",
                options["--name"], options["--type"], options["--version"], port, Devices);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            for (var i = 1; i <= Devices; i++)
                listener.Prefixes.Add("http://127.0.0." + i + ":" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Task.Run(() => Answer(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            Device device;
            lock (devices)
            {
                var address = request.LocalEndPoint.Address.ToString();
                if (!devices.TryGetValue(address, out device))
                    devices[address] = device = new Device { Type = type, Name = name, Version = version, Password = password };
            }

            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            string answer;
            lock (device)
            {
                var path = request.Url.AbsolutePath;
                if (path == "/login.shtml" || !device.LetsIn(request.Headers["Cookie"]))
                    answer = string.Format(LoginPage, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                else if (path == "/about.shtml" && request.HttpMethod == "POST")
                    answer = device.Receive(body);
                else if (path == "/about.shtml")
                    answer = device.About();
                else if (path == "/datetime.shtml" && request.HttpMethod == "POST")
                {
                    var form = Encoding.UTF8.GetString(body).Split('&').Select(field => field.Split('=')).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => WebUtility.UrlDecode(pair[1]));
                    device.Password = form["AdPw"];
                    answer = "<html><body>Saved</body></html>\n";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = "Not found\n";
                }
            }

            var bytes = Encoding.ASCII.GetBytes(answer);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private class Device
        {
            public string Type, Name, Version, Password;
            private int state = 1, expectedFragment, nextFragment;
            private readonly SortedDictionary<int, byte[]> fragments = new SortedDictionary<int, byte[]>();

            private bool NewFormat
            {
                get { return double.Parse(Version, CultureInfo.InvariantCulture) > 2.0; }
            }

            /// <summary>
            /// A cookie of the type's form whose hash is that of the time and the admin password;
            /// with no admin password, security is off.
            /// </summary>
            public bool LetsIn(string cookie)
            {
                if (string.IsNullOrEmpty(Password))
                    return true;
                var prefix = Type == "MBUS_Logger" ? "itrpw=05admin" : "emupw=1";
                if (cookie == null || !cookie.StartsWith(prefix) || !cookie.Contains(':'))
                    return false;
                var time = cookie.Substring(prefix.Length, cookie.IndexOf(':') - prefix.Length);
                var text = (time + Password).PadRight(24, '0');
                using (var sha1 = SHA1.Create())
                {
                    var hash = string.Concat(sha1.ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
                    return cookie.Substring(cookie.IndexOf(':') + 1) == hash;
                }
            }

            public string About()
            {
                var stateLine = NewFormat ? state + " " + nextFragment : state.ToString();
                return Type + "\n" + Version + "\n" + Name + "\n" + stateLine + "\n";
            }

            /// <summary>
            /// 0x0D 0x0A hi lo data [UInt16 sum of the data, from version 2.1 on] is fragment hi*256+lo;
            /// 0x0D 0x0A 0xDD 0xDD ends the upload and loads the image.
            /// </summary>
            public string Receive(byte[] body)
            {
                if (body.Length == 4 && body[2] == 0xDD && body[3] == 0xDD)
                {
                    var image = fragments.Values.SelectMany(fragment => fragment).ToArray();
                    if (image.Length >= 4)
                        Version = (BitConverter.ToUInt16(image, 2) / 10.0).ToString(CultureInfo.InvariantCulture);
                    fragments.Clear();
                    expectedFragment = nextFragment = 0;
                    return About();
                }

                var number = body[2] * 256 + body[3];
                var data = body.Skip(4).Take(body.Length - (NewFormat ? 6 : 4)).ToArray();
                if (NewFormat && BitConverter.ToUInt16(body, body.Length - 2) != (ushort)data.Sum(b => b))
                {
                    state = 3; // Upload_CRC_Error_Retry
                    nextFragment = number;
                }
                else if (number > expectedFragment)
                {
                    state = 4; // Upload_Missing_Fragment
                    nextFragment = expectedFragment;
                }
                else
                {
                    state = 1; // Upload_Ok
                    fragments[number] = data;
                    expectedFragment = nextFragment = number + 1;
                }
                return About();
            }
        }
    }
}
