/*
 * Holds the progress percentage and the message list that the view binds to, and it is handed to
 * HtmlFileUploader calls as their reporting target.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FirmwareUpdaterTcp
{
    /// <summary> 
    /// Holds the progress and the status messages of an upload
    /// </summary> 
    /// <remarks>
    /// This class implements INotifyPropertyChanged so properties 
    /// can inform the WPF Ui that they have changed.
    /// </remarks> 
    public class UploadStatus : INotifyPropertyChanged
    {
        #region Fields

        private int _progress;

        #endregion

        #region Constructors
        /// <summary> 
        /// Default constructor
        /// </summary>
        public UploadStatus()
        {
            _progress = 0;
            // The view's status list box binds directly to this collection.
            Status = new Framework.ThreadSafeObservableCollection<string>();
        }
        #endregion

        /// <summary>
        /// Through ref, appends a handler to the caller's own delegate variable, so progress events
        /// raised through that variable set Progress.
        /// </summary>
        public UploadStatus(ref ProgressChangedEventHandler progressChangedEvent) : this()
        {
            progressChangedEvent += (s, e) => this.Progress = e.ProgressPercentage;
        }

        #region Events

        /// <summary> 
        /// Declares an event that allows objects to notify clients 
        /// whenever the value of a property has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged; 
        #endregion

        #region ViewProperties

        public int Progress
        {
            get { return _progress; }
            // Raises a notification only on a real change, so repeated reports of the same
            // percentage do not refresh the bar.
            set { if (_progress != value) { _progress = value; OnPropertyChanged("Progress"); } }
        }

        public ICollection<string> Status { get; set; }

        #endregion

        #region HelperFunctions

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
