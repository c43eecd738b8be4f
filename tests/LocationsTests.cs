namespace SolriRex;

public class LocationsTests
{
    /// <summary>
    /// A fixed clock keeps the ages below exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// ageSeconds moves the measurement time back from Now. A null ip passes through unchanged.
    /// </summary>
    private static Choice Server(string id, string country = "DE", string? ip = "", string label = "", double? ms = null, double ageSeconds = 0) =>
        new(id, label, country, false, ms, Now.AddSeconds(-ageSeconds), ip!);

    [Theory]
    [InlineData(null, "Германия · 5.6.7.8", "IP пока неизвестен")]
    [InlineData(" 1.2.3.4 ", "Германия · 5.6.7.8", "1.2.3.4")]
    [InlineData(" ", "Германия · 5.6.7.8", "5.6.7.8")]
    [InlineData("", "", "Адрес не указан")]
    public void Address(string? ip, string label, string shown) =>
        Assert.Equal(shown, Locations.Address(Server("a", ip: ip, label: label)));

    [Theory]
    [InlineData(42.0, 60.0, 42.0)]
    [InlineData(42.0, 420.0, null)]
    [InlineData(42.0, -1.0, null)]
    [InlineData(-1.0, 60.0, null)]
    [InlineData(double.PositiveInfinity, 60.0, null)]
    public void Latency(double ms, double ageSeconds, double? fresh) =>
        Assert.Equal(fresh, Locations.Latency(Server("a", ms: ms, ageSeconds: ageSeconds), Now));

    [Theory]
    [InlineData(0.4, "< 1 мс")]
    [InlineData(0.0, "0 мс")]
    [InlineData(12.6, "13 мс")]
    public void FormatLatency(double ms, string shown) => Assert.Equal(shown, Locations.FormatLatency(ms));

    [Theory]
    [InlineData(" герм ", "de")]
    [InlineData("nl", "nl")]
    [InlineData("5.6.7", "de")]
    public void Filter(string query, string id)
    {
        Choice[] items = [Server("de", "DE", "5.6.7.8"), Server("nl", "nl", "9.9.9.9"), Server("xx", "XX", "1.1.1.1")];
        Assert.Equal(id, Assert.Single(Locations.Filter(items, query)).Id);
    }

    [Fact]
    public void FastestRanksFreshLatenciesTiesById()
    {
        // "a" is fastest but stale and "f" has no reading. The top three are e(5), then b and c
        // tied at 10 and ordered by id; d(30) is fourth.
        Choice[] items = [Server("e", ms: 5), Server("d", ms: 30), Server("c", ms: 10), Server("b", ms: 10),
            Server("a", ms: 1, ageSeconds: 600), Server("f")];
        Assert.Equal(["e", "b", "c"], Locations.Fastest(items, Now).Select(c => c.Id));
    }
}
