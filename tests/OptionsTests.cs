using DalbeNix.Setup;
using Xunit;

public class OptionsTests
{
    [Fact]
    public void SwitchesAreCaseInsensitiveTakeValuesAndIgnoreTheRest()
    {
        var o = Options.Parse(new[]
        {
            "/testmode", "/TestDelay=250", "/AUTO", "/autocancel", "/HEADLESSCHECK", "/OffScreen",
            "/PREVIEW=screen=done", "/DEVTOOLS", @"/DIR=D:\Apps\DalbeNix", "/SNAPSHOTS=/tmp/shots", "/CLASSIC", "/BOGUS", "plain",
        });
        Assert.True(o.TestMode && o.Auto && o.AutoCancel && o.HeadlessCheck && o.OffScreen && o.UiPreview && o.DevTools && o.Classic);
        Assert.Equal(250, o.TestDelay);
        Assert.Equal("screen=done", o.PreviewQuery);
        Assert.Equal(@"D:\Apps\DalbeNix", o.Dir);
        Assert.Equal("/tmp/shots", o.Snapshots);

        // A bare /PREVIEW still turns preview on. A bad delay gives 0, and unset switches keep
        // their defaults.
        var none = Options.Parse(new[] { "/PREVIEW", "/TESTDELAY=soon" });
        Assert.True(none.UiPreview);
        Assert.Equal("", none.PreviewQuery);
        Assert.Equal(0, none.TestDelay);
        Assert.False(none.TestMode || none.Auto || none.Classic);
        Assert.Equal("", none.Dir);
        Assert.Null(none.Snapshots);
    }
}
