using SlidePress.App;
using Xunit;

namespace SlidePress.Tests;

public class CliTests
{
    [Fact]
    public void HelpExitsZero() => Assert.Equal(0, Cli.Run(["--help"]));

    [Theory]
    [InlineData("--bogus", "a.pdf")]
    [InlineData("--suffix")]
    [InlineData("-f", "gif", "a.pdf")]
    [InlineData("-q", "custom", "a.pdf")]
    [InlineData]
    public void UsageMistakesExitTwo(params string[] args) => Assert.Equal(2, Cli.Run(args));
}
