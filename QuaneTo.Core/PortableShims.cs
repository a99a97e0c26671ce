using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core
{
    /// <summary>
    /// Helpers that exist on newer frameworks but not on netstandard2.1. Keeping them here means no
    /// scattered #ifdefs in the large files – call sites read the same on every target.
    /// </summary>
    internal static class PortableShims
    {
        /// <summary>
        /// Milliseconds from the high-resolution timestamp, not from system start, so only
        /// differences between two readings mean anything. Multiplying before dividing keeps
        /// sub-second ticks: with a Frequency of 10,000,000, a timestamp of 25,000,000 gives 2,500.
        /// </summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000L / System.Diagnostics.Stopwatch.Frequency;
        public static double Log2(double x) => Math.Log(x, 2);

        // Convert.ToHexString replacement – same output: uppercase, no separators.
        public static string ToHexString(byte[] bytes) => Hex(bytes);
        public static string ToHexString(ReadOnlySpan<byte> bytes) => Hex(bytes.ToArray());
        /// <summary>
        /// Throws ArgumentOutOfRangeException when offset and length run past the end of the array.
        /// </summary>
        public static string ToHexString(byte[] bytes, int offset, int length) => Hex(bytes.AsSpan(offset, length).ToArray());

        /// <summary>
        /// Two uppercase digits per byte, e.g. { 0x0A, 0xFF } gives "0AFF". An empty array gives an
        /// empty string.
        /// </summary>
        static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // SHA256.HashData replacement
        public static byte[] HashData(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }

        // CryptographicOperations.ZeroMemory replacement
        public static void Clear(Array a) => Array.Clear(a, 0, a.Length);

        // Enum.GetNames replacement (Enum.GetNames<T>() is not in netstandard2.1)
        public static string[] GetNames<T>() where T : struct, Enum => Enum.GetNames(typeof(T));

        // File.Move(overwrite:) overload is not in netstandard2.1.
        public static void Move(string from, string to, bool overwrite) { if (overwrite && System.IO.File.Exists(to)) System.IO.File.Delete(to); System.IO.File.Move(from, to); }

        // double.TryParse(string, NumberStyles, IFormatProvider, out double)
        public static bool TryParse(string s, IFormatProvider p, out double r) => double.TryParse(s, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, p, out r);
        /// <summary>
        /// The Integer style allows surrounding whitespace and a leading sign, but no thousands
        /// separators, unlike the double overload.
        /// </summary>
        public static bool TryParse(string s, IFormatProvider p, out int r) => int.TryParse(s, System.Globalization.NumberStyles.Integer, p, out r);
        public static bool TryParse(string s, IFormatProvider p, out DateTime r) => DateTime.TryParse(s, p, System.Globalization.DateTimeStyles.None, out r);

        // HttpRequestException.StatusCode added in .NET 5 - always null here.
        public static System.Net.HttpStatusCode? StatusCode(this System.Net.Http.HttpRequestException e) => null;

        // Cancellable content/reader overloads are not in netstandard2.1; the token is ignored.
        public static Task<string> ReadAsStringAsync(this System.Net.Http.HttpContent c, CancellationToken ct) => c.ReadAsStringAsync();
        public static Task<System.IO.Stream> ReadAsStreamAsync(this System.Net.Http.HttpContent c, CancellationToken ct) => c.ReadAsStreamAsync();
        public static Task<string> ReadToEndAsync(this System.IO.TextReader r, CancellationToken ct) => r.ReadToEndAsync();

        // HttpClient.GetStringAsync and GetByteArrayAsync with a CancellationToken only exist on
        // net5+. Same failure mode (HttpRequestException on non-success).
        public static Task<string> GetStringAsync(this System.Net.Http.HttpClient h, string url, CancellationToken ct) => h.GetStringAsync(new Uri(url, UriKind.RelativeOrAbsolute), ct);
        /// <summary>
        /// GetAsync buffers the whole body by default, so the token also covers the download. The
        /// final read only copies the buffered content.
        /// </summary>
        public static async Task<string> GetStringAsync(this System.Net.Http.HttpClient h, Uri url, CancellationToken ct)
        {
            using var res = await h.GetAsync(url, ct).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// RelativeOrAbsolute lets a relative URL resolve against the client's BaseAddress.
        /// </summary>
        public static Task<byte[]> GetByteArrayAsync(this System.Net.Http.HttpClient h, string url, CancellationToken ct) => h.GetByteArrayAsync(new Uri(url, UriKind.RelativeOrAbsolute), ct);
        public static async Task<byte[]> GetByteArrayAsync(this System.Net.Http.HttpClient h, Uri url, CancellationToken ct)
        {
            using var res = await h.GetAsync(url, ct).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        // Enumerable.MinBy/MaxBy are .NET 6 extensions – first-match-wins on ties.
        public static T MinBy<T, TKey>(this IEnumerable<T> xs, Func<T, TKey> key) => By(xs, key, -1);
        public static T MaxBy<T, TKey>(this IEnumerable<T> xs, Func<T, TKey> key) => By(xs, key, 1);
        /// <summary>
        /// Scans once. Because of the strict &gt;, a later equal key never replaces the current
        /// best, so ties go to the first element. A sign of -1 flips the comparison so the smallest
        /// key wins. Empty input returns default(T) instead of throwing.
        /// </summary>
        static T By<T, TKey>(IEnumerable<T> xs, Func<T, TKey> key, int sign)
        {
            var cmp = Comparer<TKey>.Default; bool any = false; T best = default!; TKey bk = default!;
            foreach (var x in xs)
            {
                var k = key(x);
                if (!any || sign * cmp.Compare(k, bk) > 0) { best = x; bk = k; any = true; }
            }
            return any ? best : default!;
        }

        // Enumerable.Order() / OrderDescending() are not in netstandard2.1.
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> xs) => xs.OrderBy(x => x);
        /// <summary>
        /// OrderBy is stable, so equal elements keep their source order.
        /// </summary>
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> xs, IComparer<T> comparer) => xs.OrderBy(x => x, comparer);
        public static IOrderedEnumerable<T> OrderDescending<T>(this IEnumerable<T> xs) => xs.OrderByDescending(x => x);
    }
}
