namespace VallaLio.Business.Etl.Service.Utils
{
    using System;

    /// <summary>
    /// Reads a limit kept as text back into its value.
    /// </summary>
    public class StringConverter
    {
        public static StringConverter Default { get; } = new StringConverter();

        /// <summary>
        /// An int for an integer text, a DateTimeOffset for a date text, else the text itself. Returns whether it
        /// converted; a null text gives null and false.
        /// </summary>
        public bool TryConvert(string text, out object value)
        {
            value = text;
            if (text == null)
                return false;

            int number;
            if (int.TryParse(text, out number))
            {
                value = number;
                return true;
            }

            DateTimeOffset date;
            if (DateTimeOffset.TryParse(text, out date))
            {
                value = date;
                return true;
            }

            return false;
        }
    }
}
