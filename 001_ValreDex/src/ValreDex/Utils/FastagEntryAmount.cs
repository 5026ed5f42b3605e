using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValreDex.Utils
{
    /// <summary>
    /// Resolves the FASTag amount: on the entry screen the base fare is used
    /// when it is set, otherwise the advance. Amounts above INR 2,000 are refused.
    /// </summary>
    internal static class FastagEntryAmount
    {
        public static string Resolve(string payScreen, string baseFare, string advance)
        {
            string amount = advance;
            // Base fare applies only on the "In" screen (trimmed, any case) and when set and
            // nonzero; an invalid base fare throws even if an advance is present.
            if (string.Equals((payScreen ?? "").Trim(), "In", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(baseFare) && Parse(baseFare) != 0m)
            {
                amount = baseFare;
            }
            // A blank amount counts as 0, giving "0".
            decimal parsed = string.IsNullOrWhiteSpace(amount) ? 0m : Parse(amount);
            // Exactly 2000 is allowed; 2000.01 is refused.
            if (parsed > 2000m)
            {
                throw new InvalidOperationException(
                    "FASTag is allowed only up to INR 2,000. Use Cash or UPI.");
            }
            // Trailing zeros are dropped, e.g. 150.50 gives "150.5" and 100.00 gives "100".
            return parsed.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static decimal Parse(string value)
        {
            string text = (value ?? "").Trim();
            decimal amount;
            // The regex rejects signs, grouping and more than two decimals, e.g. "1,000" and "-5"
            // throw, so TryParse sees only plain digits.
            if (!Regex.IsMatch(text, @"\A[0-9]+(?:\.[0-9]{1,2})?\z")
                || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out amount))
            {
                throw new InvalidOperationException(
                    "Enter a valid non-negative amount with up to two decimal places.");
            }
            return amount;
        }
    }
}
