/*
 * Checks pure rules with fixed inputs: window size and placement, pairing codes and owner
 * addresses, saved pairing state, and how book keys map to company ids and year file names.
 */
using Renvivo.KhataGST.Desktop;

namespace KhataGST.Tests;

public class RulesTests
{
    [Fact]
    public void WindowFit_shrinks_to_the_work_area_keeps_the_floor_and_clamps_onto_it()
    {
        // A 1200 by 800 window in a 1024 by 700 area comes out 24 smaller each way; in a 300 by
        // 200 area the 320 by 300 floor wins, and a NaN width leaves the size as asked.
        Assert.Equal((1000d, 676d), WindowFit.Fit(1200, 800, 1024, 700));
        Assert.Equal((320d, 300d), WindowFit.Fit(1200, 800, 300, 200));
        Assert.Equal((1200d, 800d), WindowFit.Fit(1200, 800, double.NaN, 0));
        // A window off the right and top edges is moved so its right edge meets 1024 and its top
        // meets 0; one larger than the area is pinned to the origin.
        Assert.Equal((24d, 0d), WindowFit.Clamp(900, -50, 1000, 600, 0, 0, 1024, 700));
        Assert.Equal((0d, 0d), WindowFit.Clamp(500, 10, 1200, 800, 0, 0, 1024, 700));
    }

    [Fact]
    public void Pairing_codes_and_owner_addresses_are_vetted_and_normalised()
    {
        Assert.Null(CounterConfig.TokenProblem(CounterConfig.NewToken()));
        Assert.Equal("ABC12X9F", CounterConfig.NormaliseToken("abc 12x-9f"));
        Assert.Contains("at least 6", CounterConfig.TokenProblem("ab1"));
        Assert.Contains("three different", CounterConfig.TokenProblem("ababab"));
        Assert.Contains("straight run", CounterConfig.TokenProblem("123456"));
        // A bare address gets http and port 8420; an explicit port is kept and the trailing slash
        // dropped.
        Assert.Equal("http://192.168.1.20:8420", CounterConfig.NormaliseOwner("192.168.1.20"));
        Assert.Equal("http://192.168.1.20:8421", CounterConfig.NormaliseOwner("http://192.168.1.20:8421/"));
        Assert.Equal("", CounterConfig.NormaliseOwner("  "));

        var config = TestKit.TempDir();
        var counter = CounterConfig.Load(config);
        Assert.True(counter.IsOwner);
        counter.PairAsClient("http://127.0.0.1:8420/", "ABCDEF");
        counter.Save(config);
        Assert.True(CounterConfig.Load(config).IsClient);
        counter.Unpair();
        Assert.True(counter.IsOwner);
    }

    [Fact]
    public void Book_keys_route_to_company_and_year_stems()
    {
        Assert.Equal(("abc", "2023-24"), (BookFiles.CompanyIdOf("company:abc:fy:2023-24:x"), BookFiles.YearOf("company:abc:fy:2023-24:x")));
        Assert.Null(BookFiles.YearOf("company:abc:fy:2023-24"));
        Assert.Null(BookFiles.CompanyIdOf("company:abc"));
        Assert.Equal("FY_2023_24", BookFiles.YearStem(" 2023/24 "));
        Assert.Equal("FY_unnamed", BookFiles.YearStem(""));
        // The next number follows the highest, 7, not the last listed, and names without the
        // prefix are ignored.
        Assert.Equal(8, BookFiles.NextSequence(new[] { "Company_007", "Company_003", "x" }));
    }
}
