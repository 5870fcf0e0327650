/*
 * Checks that VersionComparison.IsNewer orders dotted versions by their numeric parts and returns
 * false when the remote string isn't purely numeric.
 */
using BF2ModLauncher.Services;

namespace BF2ModLauncher.Tests;

public class VersionComparisonTests
{
    /// <summary>
    /// Here 2.0.10 beats 2.0.9 by number rather than text, and an extra trailing zero makes neither
    /// side newer.
    /// </summary>
    [Theory]
    [InlineData("2.0.10", "2.0.9", true)]
    [InlineData("2.1", "2.0.4", true)]
    [InlineData("2.0.4", "2.0.4.0", false)]
    [InlineData("2.0.4.0", "2.0.4", false)]
    [InlineData("2.0.3", "2.0.4", false)]
    [InlineData("latest", "2.0.4", false)]
    [InlineData("2.0.x", "2.0.4", false)]
    public void ComparesDottedNumbers(string remote, string current, bool newer) =>
        Assert.Equal(newer, VersionComparison.IsNewer(remote, current));
}
