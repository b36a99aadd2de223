/*
 * Generates six-digit user IDs, and builds and checks registration codes tied to an ID and a month
 * count from 1 to 12. A code is "cms", then the ID's three digit pairs in reverse order, each
 * shifted by its own offset, then the two-digit month count. Validate reads the month count back
 * out of the code, rebuilds the expected code with Code and compares the two.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LANRERIA.WorkersComp;

internal static class CmsRegistration
{
    internal static bool Digits(string s, int length) =>
        s.Length == length && s.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// The first two pairs are drawn from 00–60 and the last from 00–24 (the upper bounds are
    /// exclusive), so there are 61*61*25 possible IDs.
    /// </summary>
    internal static string NewId() =>
        RandomNumberGenerator.GetInt32(0, 61).ToString("D2", CultureInfo.InvariantCulture) +
        RandomNumberGenerator.GetInt32(0, 61).ToString("D2", CultureInfo.InvariantCulture) +
        RandomNumberGenerator.GetInt32(0, 25).ToString("D2", CultureInfo.InvariantCulture);

    internal static string Code(string id, int months)
    {
        // Adds the offset modulo 100, so a pair of "95" with offset 11 becomes 06, which stays two
        // digits.
        static int Pair(string s, int i, int offset) =>
            (int.Parse(s.Substring(i, 2), CultureInfo.InvariantCulture) + offset) % 100;
        if (!Digits(id, 6) || months is < 1 or > 12) throw new ArgumentException("Invalid registration input.");
        return FormattableString.Invariant($"cms{Pair(id,4,11):D2}{Pair(id,2,13):D2}{Pair(id,0,17):D2}{months:D2}");
    }

    internal static int Validate(string id, string code)
    {
        code = code.Trim().ToLowerInvariant();
        if (code.Length != 11 || !code.StartsWith("cms", StringComparison.Ordinal) ||
            !Digits(code[3..], 8))
            return 0;
        // The Digits check above ensures this parse of the last two characters succeeds.
        var months = int.Parse(code[9..], CultureInfo.InvariantCulture);
        if (!Digits(id, 6) || months is < 1 or > 12) return 0;
        // Both strings are 11 ASCII bytes here, so the fixed-time comparison covers every
        // character; a match returns the month count and anything else returns 0.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(Code(id, months))) ? months : 0;
    }
}
