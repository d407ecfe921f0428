using BelvoVio.Venue.Serving;

namespace BelvoVio.Tests.Serving;

public sealed class ServingConditionsTests
{
    [Fact]
    public void RangesAreSelectedClampedOrIgnored()
    {
        const string etag = "\"sha256-x\"";
        (string? Range, string? IfRange, long Length, SelectedRange Expected)[] cases =
        [
            ("bytes=-30", null, 100, new(70, 30, true, false)),
            ("bytes=90-200", etag, 100, new(90, 10, true, false)),
            ("bytes=0-0", null, 100, new(0, 1, true, false)),
            ("bytes=-500", null, 100, new(0, 100, true, false)),
            ("bytes=200-", null, 100, new(0, 0, false, true)),
            ("bytes=-0", null, 100, new(0, 0, false, true)),
            ("bytes=50-40", null, 100, new(0, 100, false, false)),
            ("bytes=10-20", "\"other\"", 100, new(0, 100, false, false)),
            ("bytes=1-2,4-5", null, 100, new(0, 100, false, false)),
            ("bytes=-", null, 100, new(0, 100, false, false)),
            (null, null, 100, new(0, 100, false, false)),
        ];
        // Expected holds start, length and two flags: the first marks a partial answer, the second
        // an unsatisfiable range. "-30" of 100 is bytes 70 to 99, and "90-200" is clamped to 10
        // bytes. Reversed, multi-part or malformed ranges, and a mismatched If-Range, fall back to
        // the whole 100 bytes.
        foreach (var (range, ifRange, length, expected) in cases)
            Assert.Equal(expected, ServingConditions.Select(range, ifRange, etag, length));
    }

    [Fact]
    public void IfNoneMatchComparesWeaklyAndRefusesMalformedLists()
    {
        const string etag = "\"sha256-x\"";
        Assert.True(ServingConditions.NotModified(etag, etag));
        Assert.True(ServingConditions.NotModified("*", etag));
        Assert.True(ServingConditions.NotModified("\"a\", W/\"sha256-x\"", etag));
        Assert.False(ServingConditions.NotModified("\"a\"", etag));
        // One malformed member spoils the whole list, even beside a match.
        Assert.False(ServingConditions.NotModified("\"sha256-x\", bad", etag));
        Assert.False(ServingConditions.NotModified(null, etag));
    }
}
