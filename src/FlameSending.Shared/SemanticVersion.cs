/*
 * Parses and orders semantic version strings. Parse checks the whole text against one regex and
 * rejects numeric prerelease identifiers that have leading zeros. The three core numbers are kept
 * as BigInteger, so any length fits. Build metadata after '+' is matched but not stored, so it
 * never affects ordering or equality.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace FlameSending.Shared;

public sealed record SemanticVersion : IComparable<SemanticVersion>
{
    private static readonly Regex Pattern = new(
        @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)" +
        @"(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?" +
        @"(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.CultureInvariant);

    private readonly BigInteger[] numbers;
    private readonly string[] pre;

    private SemanticVersion(BigInteger[] n, string[] p)
    {
        numbers = n;
        pre = p;
    }

    public static SemanticVersion Parse(string text)
    {
        var m = Pattern.Match(text ?? "");
        if (!m.Success) throw new FormatException("Invalid semantic version.");

        var prerelease = m.Groups[4].Success
            ? m.Groups[4].Value.Split('.')
            : Array.Empty<string>();
        // Example: 1.0.0-01 is rejected, while 1.0.0-0a passes because not all of its characters
        // are digits.
        if (prerelease.Any(x =>
            x.Length > 1 &&
            x[0] == '0' &&
            x.All(char.IsDigit)))
            throw new FormatException("Invalid prerelease version.");

        return new SemanticVersion(
            new[]
            {
                BigInteger.Parse(m.Groups[1].Value),
                BigInteger.Parse(m.Groups[2].Value),
                BigInteger.Parse(m.Groups[3].Value)
            },
            prerelease);
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;

        for (var i = 0; i < 3; i++)
        {
            var c = numbers[i].CompareTo(other.numbers[i]);
            if (c != 0) return c;
        }

        // A version without a prerelease part ranks above one with it, so 1.0.0 is greater than
        // 1.0.0-rc.1. When neither has one, the result is 0.
        if (pre.Length == 0 || other.pre.Length == 0)
        {
            return (pre.Length == 0 ? 1 : 0)
                .CompareTo(other.pre.Length == 0 ? 1 : 0);
        }

        for (var i = 0; i < Math.Min(pre.Length, other.pre.Length); i++)
        {
            var left = BigInteger.TryParse(pre[i], out var a);
            var right = BigInteger.TryParse(other.pre[i], out var b);
            // Identifiers that both parse as numbers compare by value. A numeric identifier ranks
            // below an alphanumeric one. Otherwise the text compares ordinally, so alpha.2 <
            // alpha.10 < alpha.beta.
            var c = left && right
                ? a.CompareTo(b)
                : left != right
                    ? (left ? -1 : 1)
                    : string.CompareOrdinal(pre[i], other.pre[i]);
            if (c != 0) return c;
        }

        // When every shared identifier matches, the longer list ranks higher, so alpha < alpha.1.
        return pre.Length.CompareTo(other.pre.Length);
    }

    /// <summary>
    /// Equal exactly when CompareTo gives 0, so versions parsed from the same text are equal and
    /// hash alike.
    /// </summary>
    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;

    public override int GetHashCode() => HashCode.Combine(numbers[0], numbers[1], numbers[2], string.Join('.', pre));
}
