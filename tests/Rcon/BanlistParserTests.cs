using WindroseServerManager.Rcon;

namespace WindroseServerManager.Rcon.Tests;

public class BanlistParserTests
{
    [Fact]
    public void Reads_header_and_bans_with_and_without_reason()
    {
        var result = BanlistParser.Parse("Bans: 2\r\n0123456789abcdef0123456789abcdef - griefing near spawn\r\nFEDCBA9876543210FEDCBA9876543210\r\n");

        Assert.Equal(2, result.HeaderCount);
        Assert.Equal(2, result.Bans.Count);
        // The id was sent in lower case; the parser returns account ids upper-cased.
        Assert.Equal("0123456789ABCDEF0123456789ABCDEF", result.Bans[0].AccountId);
        Assert.Equal("griefing near spawn", result.Bans[0].Reason);
        Assert.Equal("FEDCBA9876543210FEDCBA9876543210", result.Bans[1].AccountId);
        // A line without a " - " part gives a null reason, not an empty one.
        Assert.Null(result.Bans[1].Reason);
    }

    [Fact]
    public void Blank_input_gives_no_header_and_no_bans()
    {
        var result = BanlistParser.Parse("  \n ");

        Assert.Null(result.HeaderCount);
        Assert.Empty(result.Bans);
    }
}
