/*
 * Formats server choices for display, keeps measured latency only while it is recent, and filters
 * or ranks choices for lists.
 */
using System.Linq;

namespace SolriRex;

internal static class Locations
{
    internal static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(7);

    internal static string Address(Choice c)
    {
        if (c.Ip is null) return "IP пока неизвестен";
        if (!string.IsNullOrWhiteSpace(c.Ip)) return c.Ip.Trim();
        // Blank IP: fall back to the last segment of the label.
        string? endpoint = c.Label?.Split('·').Last().Trim();
        return string.IsNullOrWhiteSpace(endpoint) ? "Адрес не указан" : endpoint;
    }

    internal static double? Latency(Choice c, DateTimeOffset now)
    {
        // Latency counts only if it is finite and non-negative and was checked no later than now
        // and less than seven minutes ago; a check six minutes old is returned, one seven minutes
        // old gives null.
        if (c.LatencyMs is double measured && measured is >= 0 and < double.PositiveInfinity &&
            c.LatencyCheckedAt is { } checkedAt && checkedAt <= now && now - checkedAt < FreshFor)
            return measured;
        return null;
    }

    /// <summary>
    /// For example, 12.6 shows as "13 мс" and 0 as "0 мс".
    /// </summary>
    internal static string FormatLatency(double ms) => ms is > 0 and < 1
        ? "< 1 мс"
        : $"{ms:0} мс";

    internal static IEnumerable<Choice> Filter(IEnumerable<Choice> items, string query)
    {
        string text = query.Trim();
        // Address never returns null, so an empty query matches every item.
        return items.Where(c => new[] { Address(c), Countries.Name(c.Country), c.Country, c.Label }
            .Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <summary>
    /// Returns at most three choices with fresh latency, lowest first, with ties ordered by Id.
    /// </summary>
    internal static IEnumerable<Choice> Fastest(IEnumerable<Choice> items, DateTimeOffset now)
        => items.Where(c => Latency(c, now) is not null)
            .OrderBy(c => c.LatencyMs).ThenBy(c => c.Id).Take(3);
}
