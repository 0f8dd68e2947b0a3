/*
 * Runs Jalnovo.SqlSetup.exe under Mono against the SQLEXPR_x64_ENU.exe setup program built from
 * the stubs folder. The tests check that a valid instance name is passed on and exits with 0, and
 * that a bad name or a missing setup file is refused with exit code 2.
 */
namespace Jalnovo.Tests.Setup;

/// <summary>The SQL Server Express helper, run through Mono against the stand-in setup program.</summary>
public class SqlSetupTests
{
    private static readonly string Helper = Repo.Built("Jalnovo.SqlSetup", "Jalnovo.SqlSetup.exe");
    private static readonly string Media = Repo.Built(Path.Combine("stubs", "SqlExpressSetup"), "SQLEXPR_x64_ENU.exe");

    [Fact]
    public void Installs_the_named_instance_and_passes_on_the_setup_exit_code()
    {
        // The instance name is expected to appear in the output as INSTANCENAME=JALNOVO, together
        // with the setup program's exit code.
        var (code, output, _) = Repo.Mono(Helper, "--instance", "JALNOVO", "--media", Media);

        Assert.Equal(0, code);
        Assert.Contains("INSTANCENAME=JALNOVO", output);
        Assert.Contains("SQL Server Express setup finished with 0.", output);
    }

    [Theory]
    [InlineData("BAD NAME", null)]        // a space would break the unquoted setup arguments
    [InlineData("JALNOVO", "/nowhere/SQLEXPR_x64_ENU.exe")]
    public void Refuses_a_bad_instance_name_or_missing_media_with_code_2(string instance, string? media)
    {
        var (code, _, error) = Repo.Mono(Helper, "--instance", instance, "--media", media ?? Media);

        Assert.Equal(2, code);
        // A null media value marks the bad-name case, which is checked against the "isn't valid"
        // message. A given path is checked against "isn't at".
        Assert.Contains(media is null ? "isn't valid" : "isn't at", error);
    }
}
