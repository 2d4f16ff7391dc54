/*
 * Runs the compiled MyBackUP program as a separate dotnet process and checks the dated zip files
 * it leaves. xUnit creates ServerFixture once for the class, and it prepares two databases, each
 * with one row, plus the backup user. Each test instance then gets its own temp folder holding the
 * copied program and a Config/mysqldump link. Run starts the program there and returns its
 * combined output, and Dumps and AssertBackedUp open the zips of today's date folder to check
 * their contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace MyBackUP.Tests;

/// <summary>
/// Crea en el servidor local, con el cliente mariadb, las bases de datos de las pruebas, una fila
/// en cada una y el usuario que las respalda.
/// </summary>
public class ServerFixture
{
    public const string User = "mybk_test";
    public const string Password = "cl=ve1";
    public static readonly string[] DataBases = { "mybk_tienda", "mybk_ventas" };

    public ServerFixture()
    {
        // CREATE OR REPLACE lets the fixture run again on a server that already has the user, and
        // the grant on *.* covers both databases.
        string sql = $"CREATE OR REPLACE USER '{User}'@'localhost' IDENTIFIED BY '{Password}';"
            + $"GRANT SELECT, LOCK TABLES, SHOW VIEW, EVENT, TRIGGER ON *.* TO '{User}'@'localhost';";
        // Each database is dropped and recreated, so it holds only the row whose text is "fila de
        // " plus its own name, which AssertBackedUp searches for.
        foreach (string db in DataBases)
            sql += $"DROP DATABASE IF EXISTS {db}; CREATE DATABASE {db}; USE {db};"
                + "CREATE TABLE t (v VARCHAR(64)); INSERT INTO t VALUES (CONCAT('fila de ', DATABASE()));";
        using Process mariadb = Process.Start("mariadb", new[] { "-e", sql });
        mariadb.WaitForExit();
        // A non-zero exit fails the fixture, and with it every test in the class.
        Assert.Equal(0, mariadb.ExitCode);
    }
}

/// <summary>
/// Cada prueba corre una copia del programa compilado en su propia carpeta, que es también su
/// carpeta de trabajo, con Config/mysqldump enlazado a stubs/mysqldump.
/// </summary>
public class JobTests : IClassFixture<ServerFixture>, IDisposable
{
    const string User = ServerFixture.User, Password = ServerFixture.Password;
    /// <summary>
    /// xUnit builds a new instance per test, so this initializer gives each test a separate folder.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("mybk").FullName;

    public JobTests()
    {
        foreach (string file in new[] { "MyBackUP.dll", "MyBackUP.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(work, file));
        Directory.CreateDirectory(Path.Combine(work, "Config"));
        // Climbs five levels from the test build output to reach stubs/mysqldump.
        string stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "mysqldump");
        // GetFullPath removes the ".." segments so the link target is absolute.
        File.CreateSymbolicLink(Path.Combine(work, "Config", "mysqldump"), Path.GetFullPath(stub));
    }

    public void Dispose() => Directory.Delete(work, true);

    /// <summary>
    /// A non-null home replaces HOME, so the .my.cnf written into that folder is the one found in
    /// HOME.
    /// </summary>
    string Run(string? home, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(work, "MyBackUP.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        if (home != null)
            start.Environment["HOME"] = home;
        using Process program = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so a full stderr pipe cannot
        // block the child while this side waits on stdout.
        var error = program.StandardError.ReadToEndAsync();
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return output + error.Result;
    }

    /// <summary>
    /// Los respaldos de folder/yyyy/MM/dd por base de datos, comprobando que cada zip guarda solo
    /// su .sql y que no queda ningún .sql suelto.
    /// </summary>
    Dictionary<string, string> Dumps(string folder)
    {
        // The program is expected to write under today's date, so the path is built from
        // DateTime.Now.
        DateTime now = DateTime.Now;
        string dated = Path.Combine(work, folder, now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd"));
        var dumps = new Dictionary<string, string>();
        // Directory.GetFiles throws if the dated folder is missing, so each caller also asserts
        // that it was created.
        foreach (string zip in Directory.GetFiles(dated, "*.zip"))
        {
            // The name must be a database name followed by a four-digit group and five two-digit
            // groups; the lazy capture still keeps "mybk_tienda" whole because only the fixed tail
            // may follow it.
            Match name = Regex.Match(Path.GetFileName(zip), @"^(\w+?)_\d{4}(_\d\d){5}\.zip$");
            Assert.True(name.Success, zip);
            using ZipArchive archive = ZipFile.OpenRead(zip);
            ZipArchiveEntry entry = Assert.Single(archive.Entries);
            Assert.Equal(Path.ChangeExtension(Path.GetFileName(zip), ".sql"), entry.FullName);
            using var reader = new StreamReader(entry.Open());
            dumps.Add(name.Groups[1].Value, reader.ReadToEnd());
        }
        Assert.Empty(Directory.GetFiles(dated, "*.sql"));
        return dumps;
    }

    void AssertBackedUp(string folder)
    {
        Dictionary<string, string> dumps = Dumps(folder);
        // Sorting the keys makes the comparison independent of file order, and the exact match
        // rejects any extra zip.
        Assert.Equal(ServerFixture.DataBases, dumps.Keys.Order());
        foreach (var (db, sql) in dumps)
            Assert.Contains($"fila de {db}", sql);
    }

    [Fact]
    public void BacksUpEachDatabaseAndReplicatesTheZips()
    {
        // The spaces after the commas and the information_schema entry must not produce any extra
        // zip, since AssertBackedUp accepts exactly the two fixture databases.
        Run(null, $"--usuario={User}", $"--password={Password}", "--databases=mybk_tienda, mybk_ventas, information_schema",
            "--backuppath=bk", "--replicatepath=rep");
        AssertBackedUp("bk");
        AssertBackedUp("rep");

        // Sin Config/mysqldump ningún respaldo se genera, y la réplica no tiene nada que copiar.
        File.Delete(Path.Combine(work, "Config", "mysqldump"));
        string output = Run(null, $"--usuario={User}", $"--password={Password}", "--databases=mybk_tienda",
            "--backuppath=sin", "--replicatepath=sin_rep");
        Assert.Contains("No se generado el backup para la base de datos [mybk_tienda]", output);
        Assert.DoesNotContain("Unhandled exception", output);
        // The replica folder must exist even with nothing copied into it.
        Assert.Empty(Dumps("sin_rep"));
    }

    [Fact]
    public void BacksUpWithTheLoginOfTheLoginPath()
    {
        // The test expects each --login-path name to select the matching [client_…] group.
        File.WriteAllText(Path.Combine(work, ".my.cnf"),
            $"[client_bien]\nuser={User}\npassword={Password}\n[client_mal]\nuser={User}\npassword=mala\n");
        Run(work, "--login-path=bien", "--databases=mybk_tienda,mybk_ventas", "--backuppath=bien");
        Run(work, "--login-path=mal", "--databases=mybk_tienda", "--backuppath=mal");
        AssertBackedUp("bien");
        // The wrong password may still leave zips, but none may hold the row.
        Assert.DoesNotContain(Dumps("mal").Values, sql => sql.Contains("fila de"));
    }

    [Fact]
    public void BacksUpFromParametrosJson()
    {
        // Anonymous property names become the JSON keys unchanged.
        File.WriteAllText(Path.Combine(work, "Config", "parametros.json"), JsonSerializer.Serialize(new
        {
            ConectionString = $"Server=localhost;Port=3306;Uid={User};Pwd={Password}",
            DataBases = ServerFixture.DataBases,
            BackupsPath = "bk",
            ReplicationPath = "rep"
        }));
        Run(null);
        AssertBackedUp("bk");
        AssertBackedUp("rep");
    }

    [Fact]
    public void RefusesMissingSettings()
    {
        Assert.Contains("No se han especificado valores para --databases", Run(null, $"--usuario={User}", $"--password={Password}"));
        Assert.Contains("No se ha especificado un valor para la variable --password", Run(null, "--databases=mybk_tienda"));
        Assert.Contains("No se han ingresado parametros por linea de comamndos, ni existe el archivo parametros.json", Run(null));
        // No refusal may create the default BackUPs folder.
        Assert.False(Directory.Exists(Path.Combine(work, "BackUPs")));
    }
}
