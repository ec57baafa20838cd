/*
 * Hosts FirmwareUpdateUI in a window. The window is made once the application runs, so that the
 * control's UploadStatus keeps the UI thread's SynchronizationContext.
 */
using System;
using System.Windows;
using FirmwareUpdaterTcp;

namespace FirmwareUpdaterExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            application.Startup += (sender, e) => new Window
            {
                Title = "Firmware Updater",
                Content = new FirmwareUpdateUI(),
                SizeToContent = SizeToContent.WidthAndHeight
            }.Show();
            application.Run();
        }
    }
}
