using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RetirementPlanner.Services;

namespace RetirementPlanner.Tests;

public sealed class TaxRmdDataTests
{
    /// <summary>Serves fixed pages on 127.0.0.1 until disposed.</summary>
    private sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public PageServer(IReadOnlyDictionary<string, string> pages)
        {
            // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs in the background and returns once Dispose closes the listener,
            // which makes GetContextAsync throw.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                    {
                        return;
                    }

                    // Paths are matched with slashes trimmed, so "/federal" finds the "federal"
                    // page.
                    var found = pages.TryGetValue(context.Request.Url!.AbsolutePath.Trim('/'), out var html);
                    // Unknown paths get a 404 with a "not found" body.
                    context.Response.StatusCode = found ? 200 : 404;
                    var body = Encoding.UTF8.GetBytes(html ?? "not found");
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Takes the number after " to " with en-US currency rules: "$0 to $12,400" gives 12400.
    /// Open-ended "or more" rows have no upper bound, hence SkipLast(1) below.
    /// </summary>
    private static decimal UpperBound(string range)
        => decimal.Parse(range.Split(" to ")[1], NumberStyles.Currency, CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// 0.0515 becomes "5.15%" and 0.10 becomes "10%", matching the table's text.
    /// </summary>
    private static string Percent(decimal rate) => (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    [Fact]
    public void EmbeddedTablesAgreeWithWhatTheCalculatorCharges()
    {
        var federal = TaxRmdDataService.CreateDefault2026TaxBrackets();
        Assert.Equal(7, federal.Count);
        Assert.Equal("$0 to $12,400", federal[0].SingleFilers);
        Assert.Equal("$17,700 to $67,450", federal[1].HeadsOfHousehold);
        Assert.Equal("$768,700 or more", federal[^1].MarriedFilingJointly);
        foreach (var row in federal.SkipLast(1))
        {
            // Income exactly at a bracket's upper bound must still be charged that bracket's rate.
            Assert.Equal(row.TaxRate, Percent(IncomeTaxCalculator.AnalyzeFederal(UpperBound(row.SingleFilers), married: false).MarginalRate));
            Assert.Equal(row.TaxRate, Percent(IncomeTaxCalculator.AnalyzeFederal(UpperBound(row.MarriedFilingJointly), married: true).MarginalRate));
        }

        var newYork = TaxRmdDataService.CreateDefaultNewYorkTaxBrackets();
        Assert.Equal(9, newYork.Count);
        Assert.Equal("5.15%", newYork[2].TaxRate);
        foreach (var row in newYork.SkipLast(1))
        {
            Assert.Equal(row.TaxRate, Percent(IncomeTaxCalculator.AnalyzeState(UpperBound(row.SingleFilers), married: false).MarginalRate));
            Assert.Equal(row.TaxRate, Percent(IncomeTaxCalculator.AnalyzeState(UpperBound(row.MarriedFilingJointly), married: true).MarginalRate));
        }

        var rmd = TaxRmdDataService.CreateIraRmdTable();
        Assert.Equal(("72", 27.4m), (rmd[0].Age, rmd[0].DistributionPeriodYears));
        Assert.Equal(("120+", 2.0m), (rmd[^1].Age, rmd[^1].DistributionPeriodYears));
        // The last row reads "120+", which is not an int, so it is excluded.
        Assert.All(rmd.SkipLast(1), row => Assert.Equal(TaxRmdDataService.GetRmdPeriod(int.Parse(row.Age)), row.DistributionPeriodYears));
    }

    [Fact]
    public void AStateChoicePointsAtThatStatesPage()
    {
        Assert.Equal(50, TaxRmdDataService.UsStates.Count);
        Assert.Equal(new Models.TaxSettingsInfo().StateTaxSourceUrl, TaxRmdDataService.DefaultTaxUrlForState("New York"));
        // Lookup ignores case. An unknown state (next line) yields an empty string.
        Assert.Equal("https://ustax.tools/new-hampshire-tax-brackets-2026/", TaxRmdDataService.DefaultTaxUrlForState("new hampshire"));
        Assert.Equal(string.Empty, TaxRmdDataService.DefaultTaxUrlForState("Atlantis"));
    }

    [Fact]
    public async Task ReloadsReadTheBracketRowsOfAServedPage()
    {
        // The federal page wraps a rate in <b>, uses &nbsp; and a row class, and the parsed cells
        // must come out as plain text. The state page has no header row and uses &ndash; ranges.
        using var server = new PageServer(new Dictionary<string, string>
        {
            ["federal"] = """
                <table><thead><tr><th>Rate</th><th>Single</th><th>Joint</th><th>Head</th></tr></thead>
                <tr><td><b>10%</b></td><td>$0 to $13,000</td><td>$0 to $26,000</td><td>$0 to&nbsp;$18,000</td></tr>
                <tr class="x"><td>12%</td><td>$13,001 to $52,000</td><td>$26,001 to $104,000</td><td>$18,001 to $70,000</td></tr></table>
                """,
            ["state"] = """
                <table><tr><td>2%</td><td>$0 &ndash; $10,000</td><td>$0 &ndash; $20,000</td></tr>
                <tr><td>4.5%</td><td>$10,000+</td><td>$20,000+</td></tr></table>
                """
        });

        var federal = await TaxRmdDataService.ReloadFederalTaxBracketsAsync(server.Url + "federal");
        Assert.Equal(2, federal.Count);
        Assert.Equal(("10%", "$0 to $13,000", "$0 to $26,000", "$0 to $18,000"),
            (federal[0].TaxRate, federal[0].SingleFilers, federal[0].MarriedFilingJointly, federal[0].HeadsOfHousehold));

        var state = await TaxRmdDataService.ReloadStateTaxBracketsAsync("California", server.Url + "state");
        Assert.False(state.UsedFallback);
        Assert.Equal(("4.5%", "$10,000+", "$20,000+"),
            (state.Rows[1].TaxRate, state.Rows[1].SingleFilers, state.Rows[1].MarriedFilingJointly));
    }

    [Fact]
    public async Task AnUnreadableNewYorkPageFallsBackAndAnyOtherPageThrows()
    {
        using var server = new PageServer(new Dictionary<string, string> { ["plain"] = "<html><p>No brackets here.</p></html>" });

        // Only New York has embedded brackets, so an unreadable or missing New York page falls
        // back to them.
        var newYork = await TaxRmdDataService.ReloadStateTaxBracketsAsync("New York", server.Url + "plain");
        Assert.True(newYork.UsedFallback);
        Assert.Contains("embedded 2026 New York brackets", newYork.FallbackReason);
        Assert.Equal(TaxRmdDataService.CreateDefaultNewYorkTaxBrackets().Select(row => row.SingleFilers), newYork.Rows.Select(row => row.SingleFilers));
        Assert.True((await TaxRmdDataService.ReloadStateTaxBracketsAsync("New York", server.Url + "missing")).UsedFallback);

        // Other states fail: a page without a table gives InvalidDataException, and a 404 gives
        // HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => TaxRmdDataService.ReloadStateTaxBracketsAsync("Ohio", server.Url + "plain"));
        await Assert.ThrowsAsync<HttpRequestException>(() => TaxRmdDataService.ReloadStateTaxBracketsAsync("Ohio", server.Url + "missing"));
        var federal = await Assert.ThrowsAsync<InvalidDataException>(() => TaxRmdDataService.ReloadFederalTaxBracketsAsync(server.Url + "plain"));
        Assert.StartsWith("No federal tax bracket table", federal.Message);
    }
}
