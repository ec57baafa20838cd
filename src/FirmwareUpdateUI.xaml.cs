/*
 * Drives the firmware updater view and serves as its own binding source. The constructor loads
 * saved settings into the bound properties. Check queries one device through HtmlFileUploader, and
 * the file picker reads the firmware and verifies its checksum. Start combines these steps, then
 * uploads firmware, or only a new admin password, to every address parsed from the Address box.
 * DeviceInfo and FirmwareFileInfo are shared state that Start reuses when set and fills itself
 * when null. All work runs on the UI thread under a wait cursor, and exceptions are shown as
 * message boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using FirmwareUpdaterTcp.Container;
using FirmwareUpdaterTcp.Properties;

namespace FirmwareUpdaterTcp
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateUI.xaml
    /// </summary>
    public partial class FirmwareUpdateUI : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and passed to every upload, so the progress bar and
        /// status list always show the latest run.
        /// </summary>
        private readonly UploadStatus _status;
        private string address;
        private bool isCheckButtonEnabled;
        private bool updateFirmware;
        private bool updateAdminPassword;

        public FirmwareUpdateUI()
        {
            // Values are assigned before InitializeComponent and before DataContext is set, so the
            // bindings read them when first evaluated; setting Address here also computes
            // IsCheckButtonEnabled.
            Address = Settings.Default.targetAddress;
            Port = Settings.Default.Port;
            FirmwarePath = Settings.Default.FirmwarePath;
            NewAdminPassword = Settings.Default.NewAdminPassword;
            UpdateFirmware = true;
            UpdateAdminPassword = false;
            InitializeComponent();

            _status = new UploadStatus();
            DataContext = this;

            // Hidden rather than Collapsed, so the layout keeps the space reserved; Start makes
            // the area visible only after all its checks pass.
            spUploadProgress.Visibility = Visibility.Hidden;

            try
            {
                // If drive enumeration throws, the empty catch leaves RemoveableDevices null with
                // nothing selected, so the converter keeps the copy button disabled.
                RemoveableDevices = DriveInfo.GetDrives().Where(di => di.DriveType == DriveType.Removable).ToList();
                SelectedRemoveableDevice = RemoveableDevices.FirstOrDefault();
            }
            catch
            {

            }
        }

        public UploadStatus UploadStatus
        {
            get { return _status; }
        }

        /// <summary>
        /// The binding uses the PropertyChanged trigger, so every keystroke reruns the range check
        /// before the change is announced.
        /// </summary>
        public string Address
        {
            get { return address; }
            set
            {
                address = value;
                // A device read from another address is not the target any more.
                DeviceInfo = null;
                EnableDisableCheckButton();
                OnPropertyChanged("Address");
            }
        }

        public bool IsCheckButtonEnabled
        {
            get { return isCheckButtonEnabled; }
            set
            {
                isCheckButtonEnabled = value;
                OnPropertyChanged("IsCheckButtonEnabled");
            }
        }

        public bool UpdateFirmware
        {
            get { return updateFirmware; }
            set
            {
                updateFirmware = value;
                OnPropertyChanged("UpdateFirmware");
            }
        }

        public bool UpdateAdminPassword
        {
            get { return updateAdminPassword; }
            set
            {
                updateAdminPassword = value;
                OnPropertyChanged("UpdateAdminPassword");
            }
        }

        public string NewAdminPassword { get; set; }

        private void EnableDisableCheckButton()
        {
            if (Address.Contains('-'))
            {
                IsCheckButtonEnabled = false;
                return;
            }

            IsCheckButtonEnabled = true;
        }

        public int Port { get; set; }
        public string Password { get; set; }
        public string FirmwarePath { get; set; }

        /// <summary>
        /// Null until Check or Start has read a device, and again once Address changes; Start then
        /// reuses it as the type for every address in a range.
        /// </summary>
        public DeviceInformations DeviceInfo { get; set; }
        /// <summary>
        /// Null when no file has been read yet or its checksum failed; Start treats null as a
        /// reason to read the file again.
        /// </summary>
        public FirmwareFileInfo FirmwareFileInfo { get; set; }
        public ICollection<DriveInfo> RemoveableDevices { get; set; }
        private DriveInfo _selectedRemoveableDevice;
        public DriveInfo SelectedRemoveableDevice
        {
            get
            {
                return _selectedRemoveableDevice; 
            }
            set
            {
                _selectedRemoveableDevice = value;
                OnPropertyChanged("SelectedRemoveableDevice");
            }
        }

        /// <summary>
        /// Address and port are persisted only when the device answered, because an exception skips
        /// the Save calls.
        /// </summary>
        private void bCheck_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                CheckDeviceConnection(Address);
                Settings.Default.targetAddress = Address;
                Settings.Default.Port = Port;
                Settings.Default.Save();
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Warns when the path lacks the substring expected for one of three device types and
        /// returns false only if the user picks No; any other type always passes. For example, type
        /// MBUS_Logger with path C:\fw\S0Logger.dav triggers the warning.
        /// </summary>
        private bool CheckFirmwareFileName(DeviceInformations deviceInformations)
        {
            if (deviceInformations.Type == "EMU TCP IP" && !FirmwarePath.Contains("IP_Modul"))
            {
                var result = System.Windows.MessageBox.Show(
                    "Firmware file name does not match to the target device. Are you sure that the firmware file is correct?",
                    "Warning: maybe wrong file", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.No)
                    return false;
            }
            if (deviceInformations.Type == "MBUS_Logger" && !FirmwarePath.Contains("MBusLogger"))
            {
                var result = System.Windows.MessageBox.Show(
                    "Firmware file name does not match to the target device. Are you sure that the firmware file is correct?",
                    "Warning: maybe wrong file", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.No)
                    return false;
            }
            if (deviceInformations.Type == "S0_Logger" && !FirmwarePath.Contains("S0Logger"))
            {
                var result = System.Windows.MessageBox.Show(
                    "Firmware file name does not match to the target device. Are you sure that the firmware file is correct?",
                    "Warning: maybe wrong file", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.No)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the address as a parameter so Start can pass the first address of a range; Port
        /// and Password come from the bound boxes, and exceptions propagate to the caller's
        /// handler.
        /// </summary>
        private void CheckDeviceConnection(string address)
        {
            HtmlFileUploader htmlFileUploader = new HtmlFileUploader();
            DeviceInfo = htmlFileUploader.GetDeviceInformations(address, Port, Password);
            tbDeviceName.Text = DeviceInfo.Name;
            tbDeviceType.Text = DeviceInfo.Type;
            tbVersion.Text = DeviceInfo.FirmwareVersion.ToString();
            Settings.Default.targetAddress = Address;
            Settings.Default.Save();
        }

        private void bLoggingChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "dav files (*.dav)|*.dav|All files (*.*)|*.*";
            // Cancelling the dialog leaves FirmwarePath and the previous check result unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                FirmwarePath = openFileDialog.FileName;
                try
                {
                    CheckFirmware();
                }
                catch (Exception exception)
                {
                    // An unreadable file is treated like one with a wrong checksum.
                    FirmwareFileInfo = null;
                    System.Windows.MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Rereads the file at FirmwarePath and compares the CRC computed over its contents with
        /// the CRC stored in it; on a mismatch it clears FirmwareFileInfo so that Start stops.
        /// </summary>
        private void CheckFirmware()
        {
            // The text box binding is OneTime, so any path chosen after load must be written here
            // directly.
            tbFirmwareFile.Text = FirmwarePath;
            var firmwareFileReader = new FirmwareFileReader();
            FirmwareFileInfo = firmwareFileReader.GetFirmwareInformations(FirmwarePath);
            if (FirmwareFileInfo.CalculatedCRC != FirmwareFileInfo.CRC)
            {
                System.Windows.MessageBox.Show("Checksum of the Firmware File is wrong. Please get a new Firmware File.", "Checksum wrong", MessageBoxButton.OK, MessageBoxImage.Hand);
                FirmwareFileInfo = null;
                return;
            }
            tbFileFirmwareVersion.Text = FirmwareFileInfo.Version.ToString();
            // Shown as uppercase hex without a prefix, so 0x1A2B displays as 1A2B.
            tbFileCRC.Text = FirmwareFileInfo.CRC.ToString("X");
        }

        private void tbGo_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Parsed first, so a malformed address aborts before any file read or network
                // call.
                List<string> addresses = GetAddress(Address);
                if (FirmwareFileInfo == null)
                {
                    CheckFirmware();
                }

                // A null here means the checksum failed and the user has already been told.
                if (FirmwareFileInfo == null)
                    return;

                // if device info is not set, get the device info of the first device
                if (DeviceInfo == null)
                {
                    CheckDeviceConnection(addresses.First());
                    if (DeviceInfo == null)
                        return;
                }

                if (!CheckFirmwareFileName(DeviceInfo)) 
                    return;

                spUploadProgress.Visibility = Visibility.Visible;
                // The control grows to fit the progress bar and status list it has just revealed.
                Height = 670;

                // A firmware upload also carries the admin password choice, so the password-only
                // path runs only when firmware is unchecked; with both unchecked nothing is sent,
                // but the settings are still saved.
                if (UpdateFirmware)
                {
                    HtmlFileUploader htmlFileUploader = new HtmlFileUploader();
                    htmlFileUploader.UploadFile(addresses, Port, FirmwarePath, Password, _status, UpdateAdminPassword, NewAdminPassword);
                }
                else if(updateAdminPassword)
                {
                    HtmlFileUploader htmlFileUploader = new HtmlFileUploader();
                    htmlFileUploader.SetNewAdminPassword(addresses, Port, Password, NewAdminPassword, _status);
                }

                // Reached only when there was no exception and no early return.
                Settings.Default.FirmwarePath = FirmwarePath;
                Settings.Default.NewAdminPassword = NewAdminPassword;
                Settings.Default.Save();
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        public static IPAddress IncrementIPAddress(System.Net.IPAddress value)
        {
            return new IPAddress(BitConverter.GetBytes(BitConverter.ToInt32(value.GetAddressBytes().Reverse().ToArray(), 0) + 1).Reverse().ToArray());
        }

        private List<string> GetAddress(string addressString)
        {
            List<string> addresses = new List<string>();
            try
            {
                if (addressString.Contains('-'))
                {
                    var splitted = addressString.Split('-');
                    var startAddress = IPAddress.Parse(splitted[0]);
                    var endAddress = IPAddress.Parse(splitted[1]);
                    // Compares the bytes because each step creates a new IPAddress object; the end
                    // address is added after the loop, which stops once it is reached.
                    while (!startAddress.GetAddressBytes().SequenceEqual(endAddress.GetAddressBytes()))
                    {
                        addresses.Add(startAddress.ToString());
                        startAddress = IncrementIPAddress(startAddress);
                        // Caps the list so that a very large range, or a backward one that reaches
                        // its end only after wrapping, cannot run for long.
                        if (addresses.Count > 1000)
                        {
                            throw new Exception("IP Address range too big (more than 1000 clients)");
                        }
                    }
                    addresses.Add(endAddress.ToString());
                }
                else
                {
                    addresses.Add(addressString);
                }
            }
            catch (FormatException)
            {
                throw new Exception("Address format wrong");
            }

            return addresses;
        }

        private void SdCardCopyClick(object sender, RoutedEventArgs e)
        {
            if (SelectedRemoveableDevice == null)
                return;
            try
            {
                // Always writes APP.BIN at the drive root; File.Copy without overwrite throws if
                // that file already exists, and the catch shows that error.
                string dest = SelectedRemoveableDevice.RootDirectory.FullName + "\\APP.BIN";
                System.IO.File.Copy(FirmwarePath, dest);
                Settings.Default.FirmwarePath = FirmwarePath;
                Settings.Default.Save();
                System.Windows.MessageBox.Show("The Firmware was copied to the SD Card. Please insert the SD Card in the datalogger und restart the datalogger (Power off, Power on)", "Firmware copied", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #region INotifyPropertyChanged methods and implementation

        /// <summary>
        /// Event triggered when ever a property value has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
