/*
 * Turns any non-null binding value into true and null into false; the view uses it to enable the
 * SD card copy button only while a removable drive is selected.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FirmwareUpdaterTcp.Converters
{
    /// <summary>
    /// Converts Null to bool
    /// </summary>
    public class NullToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// convert to bool if null or not
        /// </summary>
        /// <returns>true if value is not null otherwise false</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// unused method
        /// </summary>
        /// <returns>default target</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns the incoming value unchanged.
            return value;
        }
    }
}
