/*
 * Exercises ControlFile in a fresh temp folder that Dispose deletes. One test checks that the
 * first CreateIfInvalid records the current time and a repeat keeps it; the other overwrites
 * control.dat and expects it invalid until CreateIfInvalid renews it.
 */
using System;
using System.IO;
using PDF2WordUI;
using Xunit;

public class ControlFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "PDF2WordUI.Tests", Guid.NewGuid().ToString("N"));

    private string MarkerPath => Path.Combine(folder, "control.dat");

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void FirstCreateStartsTheTrialNowAndLaterCreatesKeepIt()
    {
        var control = new ControlFile(folder);

        control.CreateIfInvalid();
        Assert.True(control.Valid());
        DateTime start = control.GetValidDateTime();
        Assert.True(Math.Abs((DateTime.Now - start).TotalSeconds) < 1);

        control.CreateIfInvalid();
        Assert.Equal(start, control.GetValidDateTime());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MarkerThatDoesNotMatchItsCreationTimeIsInvalidAndReplaced(bool numeric)
    {
        var control = new ControlFile(folder);
        control.CreateIfInvalid();
        // Both a Unix-millisecond time a day old and unparsable text must count as invalid.
        File.WriteAllText(MarkerPath, numeric ? DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds().ToString() : "not a number");

        Assert.False(control.Valid());
        Assert.Equal(DateTime.MinValue, control.GetValidDateTime());

        control.CreateIfInvalid();
        Assert.True(control.Valid());
        Assert.True(Math.Abs((DateTime.Now - control.GetValidDateTime()).TotalSeconds) < 1);
    }
}
