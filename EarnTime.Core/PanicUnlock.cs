using System.Security.Cryptography;
using System.Text;

namespace EarnTime.Core;

/// <summary>
/// Offline emergency unlock code, derived from the device secret with HMAC-SHA256.
///
/// The code rotates every six hours and the device accepts the current code and the
/// previous one. An accepted code opens the device for <see cref="Duration"/>.
/// </summary>
public static class PanicUnlock
{
    // Six hours.
    private const int PeriodSeconds = 21_600;

    // The current period's code and the previous period's code verify.
    private const int AcceptedPeriods = 1;

    /// <summary>
    /// These 32 symbols divide 256 evenly, so each digest byte maps uniformly.
    /// </summary>
    private const string TypeableAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Generate(string deviceSecret, DateTimeOffset now)
    {
        return Compute(deviceSecret, CurrentPeriod(now));
    }

    public static bool Verify(string deviceSecret, string code, DateTimeOffset now)
    {
        // The length is checked first so that only equal-length byte arrays reach the fixed-time
        // compare.
        var candidate = code.Trim().ToUpperInvariant();
        if (candidate.Length != 8)
        {
            return false;
        }

        var period = CurrentPeriod(now);

        // A code stays usable until its next period ends, which is 6 to 12 hours depending on when
        // it was generated.
        for (var back = 0; back <= AcceptedPeriods; back++)
        {
            var expected = Compute(deviceSecret, period - back);
            var left = Encoding.ASCII.GetBytes(expected);
            var right = Encoding.ASCII.GetBytes(candidate);

            if (CryptographicOperations.FixedTimeEquals(left, right))
            {
                return true;
            }
        }

        return false;
    }

    private static long CurrentPeriod(DateTimeOffset now)
    {
        // Example: Unix time 43,200 falls in period 2. Periods are aligned to UTC epoch
        // boundaries.
        return now.ToUnixTimeSeconds() / PeriodSeconds;
    }

    private static string Compute(string deviceSecret, long period)
    {
        var key = Encoding.UTF8.GetBytes(deviceSecret);
        var message = Encoding.UTF8.GetBytes($"panic:{period}");
        var digest = HMACSHA256.HashData(key, message);

        // Eight characters, one per digest byte.
        var chars = new char[8];

        for (var i = 0; i < 8; i++)
        {
            // Only the first eight digest bytes are used.
            chars[i] = TypeableAlphabet[digest[i] % TypeableAlphabet.Length];
        }

        return new string(chars);
    }

    public static readonly TimeSpan Duration = TimeSpan.FromHours(1);
}
