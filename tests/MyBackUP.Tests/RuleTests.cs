/*
 * Calls the config parser and Program.CreateZip in-process.
 */
using System.IO;
using Xunit;

namespace MyBackUP.Tests;

public class RuleTests
{
    [Fact]
    public void ConectionStringSetsTheLogin()
    {
        // Keys match regardless of case, and the password keeps everything after its first '='.
        var config = new config { ConectionString = "SERVER=db;port=3307;Uid=u;Pwd=a=b" };
        Assert.Equal(("db", 3307u, "u", "a=b"), (config.Host, config.Port, config.User, config.Password));
        // An unparsable port leaves the previous 3307.
        config.ConectionString = "Port=x";
        Assert.Equal(3307u, config.Port);
    }

    [Fact]
    public void CreateZipKeepsTheSqlWhenTheZipExists()
    {
        string dir = Directory.CreateTempSubdirectory("mybk").FullName;
        File.WriteAllText(Path.Combine(dir, "db.sql"), "");
        File.WriteAllText(Path.Combine(dir, "db.zip"), "");
        // An existing zip makes CreateZip return false and leave the .sql in place.
        Assert.False(Program.CreateZip(dir, "db.sql"));
        Assert.True(File.Exists(Path.Combine(dir, "db.sql")));
        Directory.Delete(dir, true);
    }
}
