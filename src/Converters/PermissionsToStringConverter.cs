/*
 * Turns a bound string array into one comma-separated string for display, so {"Read","Write"}
 * becomes "Read,Write".
 */
using System;
using System.Windows.Data;

namespace NationalInstruments.WIFCore.Converters
{
    public class PermissionsToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string retVal = string.Empty;

            // A null value gives the empty string. Any non-null value that is not a string[] makes
            // the cast throw.
            if (value != null)
            {
                string[] permissions = (string[])value;
                retVal = string.Join(",", permissions);
            }

            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
