/*
 * Turns editor values into numbers for settings pages. Every conversion goes through TryDecimal,
 * and the Try methods then range-check and cast. The Read variants also put a localized message
 * naming the field into error when they fail. They leave error untouched when they succeed, so
 * several calls can share one variable.
 */
using System;

namespace UI.ViewKit
{
    public static class SettingsValueReader
    {
        public static bool ReadUInt32(object editValue, string labelKey, out uint value, ref string error)
        {
            if (TryUInt32(editValue, out value))
                return true;
            error = Failure(labelKey);
            return false;
        }

        public static bool ReadInt32(object editValue, string labelKey, out int value, ref string error)
        {
            if (TryInt32(editValue, out value))
                return true;
            error = Failure(labelKey);
            return false;
        }

        public static bool ReadDouble(object editValue, string labelKey, out double value, ref string error)
        {
            if (TryDouble(editValue, out value))
                return true;
            error = Failure(labelKey);
            return false;
        }

        public static bool TryDouble(object editValue, out double value)
        {
            value = 0;
            decimal number;
            if (!TryDecimal(editValue, out number))
                return false;
            // Only doubles within decimal's range get here, since larger ones fail in
            // Convert.ToDecimal; values may lose a little precision on the way back to double.
            value = (double)number;
            return true;
        }

        public static bool TryUInt32(object editValue, out uint value)
        {
            value = 0;
            decimal number;
            if (!TryDecimal(editValue, out number))
                return false;
            // Checked before the cast because an out-of-range decimal cast throws
            // OverflowException; -1 or 5000000000 return false. Fractions are truncated, e.g. 3.9
            // becomes 3.
            if (number < 0m || number > uint.MaxValue)
                return false;
            value = (uint)number;
            return true;
        }

        public static bool TryInt32(object editValue, out int value)
        {
            value = 0;
            decimal number;
            if (!TryDecimal(editValue, out number))
                return false;
            // Same guard for the signed range; -2.7 truncates to -2.
            if (number < int.MinValue || number > int.MaxValue)
                return false;
            value = (int)number;
            return true;
        }

        private static string Failure(string labelKey)
        {
            return ViewText.Format("Settings_Msg_ReadFailed", ViewText.Str(labelKey));
        }

        private static bool TryDecimal(object editValue, out decimal value)
        {
            value = 0m;
            if (editValue == null)
                return false;
            var text = editValue as string;
            // Strings are trimmed and parsed with the current culture's separators.
            if (text != null)
                return decimal.TryParse(text.Trim(), out value);
            try
            {
                // Boxed numbers such as int or double convert directly; values that cannot
                // convert, such as a NaN double or an unrelated object, end in false through the
                // catch.
                value = Convert.ToDecimal(editValue);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
