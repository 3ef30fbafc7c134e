using TerminalManager.Services.KeePass;

namespace TerminalManager.Tests.Import;

public class KeePassReaderTests
{
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh.");

    [Fact]
    public void WrongMasterPasswordIsRefused()
    {
        var file = File.ReadAllBytes(Env("TM_TEST_KDBX"));
        Assert.Throws<KeePassWrongKeyException>(() => Kdbx.Read(file, "not-the-password", null));
    }

    [Fact]
    public void CsvFlavoursAreToldApartAndRead()
    {
        const string xc = "\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\"\n" +
                          "\"Root/Lab\",\"Box\",\"dave\",\"p,\"\"q\",\"ssh://box\",\"\"\n";
        const string one = "\"Account\",\"Login Name\",\"Password\",\"Web Site\",\"Comments\"\n" +
                           "\"Old\",\"erin\",\"a\\\"b\",\"\",\"\"\n";
        Assert.Equal(KeePassFormat.CsvXc, KeePassCsv.Detect(xc));
        Assert.Equal(KeePassFormat.Csv1, KeePassCsv.Detect(one));
        // A header matching neither flavour gives null rather than a guess.
        Assert.Null(KeePassCsv.Detect("a,b,c\n1,2,3\n"));

        var box = Assert.Single(KeePassCsv.ReadKeePassXc(xc));
        Assert.Equal(("Lab", "dave", "p,\"q"), (box.GroupPath, box.UserName, box.Password));
        Assert.Equal("a\"b", Assert.Single(KeePassCsv.ReadKeePass1(one)).Password);
    }
}
