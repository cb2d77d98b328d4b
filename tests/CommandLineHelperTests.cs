/*
 * Checks that HasCommandlineArgument matches a process argument only when it is given whole, while
 * the out overload also matches a prefix and returns the text after the argument's last colon.
 */
using System;
using Xunit;

public class CommandLineHelperTests
{
    [Fact]
    public void WholeArgumentsMatchExactlyAndTheOutFormMatchesByPrefix()
    {
        string arg = Environment.GetCommandLineArgs()[0];
        // Dropping the last character gives a string that is a strict prefix of a real argument
        // but equal to none of them.
        string prefix = arg.Substring(0, arg.Length - 1);

        Assert.True(CommandLineHelper.HasCommandlineArgument(arg));
        Assert.False(CommandLineHelper.HasCommandlineArgument(prefix));
        Assert.True(CommandLineHelper.HasCommandlineArgument(prefix, out string value));
        Assert.Equal(arg.Split(':')[^1], value);
        Assert.False(CommandLineHelper.HasCommandlineArgument("-no-such-argument", out value));
        Assert.Equal(string.Empty, value);
    }
}
