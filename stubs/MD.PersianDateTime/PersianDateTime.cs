// Stand-in for the MD.PersianDateTime package, which the NuGet registry here does not serve. It
// holds only what frmCafeReport calls: the constructor and ToString(format, provider), with the
// yyyy, MM, dd, HH, mm and ss tokens taken from System.Globalization.PersianCalendar.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MD.PersianDateTime
{
    public class PersianDateTime
    {
        static readonly PersianCalendar Calendar = new PersianCalendar();
        readonly DateTime value;

        public PersianDateTime(DateTime dateTime) { value = dateTime; }

        public string ToString(string format, IFormatProvider provider)
        {
            return Regex.Replace(format, "yyyy|MM|dd|HH|mm|ss", token =>
            {
                switch (token.Value)
                {
                    case "yyyy": return Calendar.GetYear(value).ToString("0000", CultureInfo.InvariantCulture);
                    case "MM": return Calendar.GetMonth(value).ToString("00", CultureInfo.InvariantCulture);
                    case "dd": return Calendar.GetDayOfMonth(value).ToString("00", CultureInfo.InvariantCulture);
                    default: return value.ToString(token.Value, CultureInfo.InvariantCulture);
                }
            });
        }
    }
}
