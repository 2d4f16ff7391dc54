using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
namespace MyBackUP;

internal class Program
{
    static void Main(string[] args)
    {
        //variables
        string carpeta = "";
        //Realiza respaldo
        carpeta = Path.Combine(DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"));

        string loginpath = "";
        /// <summary>
        /// Nombre de baes de datos a respaldar separadas por coma
        /// </summary>
        string databases = "";
        /// <summary>
        /// Ruta en donde se guardaran los respaldos
        /// </summary>
        string backuppath = "BackUPs";
        /// <summary>
        /// Ruta en donde se guardara una copia de los respaldos
        /// </summary>
        string replicationpath = "";
        /// <summary>
        /// Host o ip del servidor mysql a respaldar. Parametro opcional.
        /// </summary>
        string host = "localhost";
        /// <summary>
        /// Puerto de servicio del servidor mysql a respaldar. Parametro opcional.
        /// </summary>
        string port = "3306";
        /// <summary>
        /// Usuario para conectarse al servidor mysql a respaldar
        /// </summary>
        string user = "root";
        /// <summary>
        /// Password del usuario para conectarse al servidor mysql a respaldar
        /// </summary>
        string? password = null;

        string errormsg = "";
        // Config is created relative to the working directory before anything else. A failure
        // aborts the run.
        if (!CreaRutas("Config", out errormsg))
        {
            Console.WriteLine(errormsg);
            return;
        }


        config config = new config();

        if (args.Length == 0)
        {

            // The JSON file is read from the executable's folder, and only when no arguments were
            // given.
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "parametros.json");
            if (!File.Exists(configFile))
            {
                Console.WriteLine("No se han ingresado parametros por linea de comamndos, ni existe el archivo parametros.json");
                return;

            }
            else
            {
                // This yields null when the file holds the JSON literal null or malformed JSON.
                try
                {
                    config = JsonSerializer.Deserialize<config>(File.ReadAllText(configFile));
                }
                catch (JsonException)
                {
                    config = null;
                }
                if (config == null)
                {
                    Console.WriteLine("La estructura del archivo config.json no es válida");
                    return;
                }
                else
                {
                    host = config.Host ?? "";
                    // A missing or empty host both end up as localhost.
                    host = host != "" ? host : "localhost";
                    // Port is unsigned, so only 0 falls back to the default.
                    port = config.Port <= 0 ? "3306" : config.Port.ToString();
                    user = config.User == "" ? "root" : config.User;
                    password = config.Password;
                    loginpath = config.LoginPath;

                    backuppath = config.BackupsPath == "" ? "BackUPs" : config.BackupsPath;
                    replicationpath = config.ReplicationPath;
                    // This joined string only feeds the empty check below; the dump loop iterates
                    // config.DataBases. The default array holding one empty string joins to "" and
                    // triggers the error.
                    databases = string.Join(",", config.DataBases).Trim();
                }
            }
        }
        else
        {
            foreach (string arg in args)
            {
                // Splitting with a limit of 2 keeps any '=' inside the value; --password=a=b yields "a=b".
                string[] paramValueArray = arg.Split('=', 2);

                string param, value;

                param = paramValueArray[0].Trim();

                value = "";
                if (paramValueArray.Length > 1)
                    value = paramValueArray[1].Trim();

                // Parameter names are matched case-insensitively, and unrecognised ones are
                // ignored.
                switch (param.ToLower())
                {
                    case "--servidor":
                        host = value == "" ? "localhost" : value;
                        break;
                    case "--puerto":
                        port = value == "" ? "3306" : value;
                        break;
                    case "--usuario":
                        user = value == "" ? "root" : value;
                        break;
                    case "--password":
                        password = value;
                        break;
                    case "--databases":
                        databases = value;
                        break;
                    case "--login-path":
                        loginpath = value;
                        break;
                    case "--backuppath":
                        backuppath = value;
                        break;
                    case "--replicatepath":
                    case "--replicationpath":
                        replicationpath = value;
                        break;
                }
            }

            // A non-numeric or negative --puerto is reported and ends the program.
            if (!uint.TryParse(port, out uint puerto))
            {
                Console.WriteLine("El valor de --puerto no es válido");
                return;
            }
            config = new config
            {
                Host = host,
                Port = puerto,
                User = user,
                Password = password ?? "",
                DataBases = databases.Split(","),
                LoginPath = loginpath,
                BackupsPath = backuppath,
                ReplicationPath = replicationpath
            };

        }

        StringBuilder error = new StringBuilder();
        if (databases == "")
            error.AppendLine("No se han especificado valores para --databases");

        //loginpath tiene prioridad sobre password, si loginpath no esta llenar password
        if (loginpath != "")
        {
            if (error.ToString().Trim() != "")
            {
                Console.WriteLine(error.ToString());
                return;
            }
        }
        else
        {
            if ((password ?? "") == "")
                error.AppendLine("No se ha especificado un valor para la variable --password");

            if (error.ToString() != "")
            {
                Console.WriteLine(error.ToString());
                return;
            }
        }

        List<string> listZipsFiles = new List<string>();

        // The dated folder must exist before mysqldump writes its --result-file into it.
        if (!CreaRutas(Path.Combine(backuppath, carpeta), out errormsg))
        {
            Console.WriteLine(errormsg);
            return;
        }

        //Crea respoaldos de BD
        foreach (string database in config.DataBases)
        {
            string db2Backup = database.Trim();
            // The path is relative, so mysqldump is resolved relative to the working directory.
            string mysqlDumpFile = Path.Combine("Config", "mysqldump");
            // The timestamp is taken per database at one-second resolution.
            string sqlFile = $"{db2Backup}_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")}.sql";

            string fullSqlFilePath = Path.Combine(backuppath ?? "", carpeta, sqlFile);

            // System schema names are skipped case-insensitively and never get a dump or a zip
            // entry.
            if (db2Backup.ToUpper() != "INFORMATION_SCHEMA")
            {

                if ((config.LoginPath ?? "") == "")
                {
                    //Si loginpath no existe usar esta linea de comando para respaldar
                    RunProcess(mysqlDumpFile, new string[] { $"--host={config.Host}", $"--port={config.Port}", $"--user={config.User}", $"--password={config.Password}", "--verbose", "--routines", "--events", "--force", $"--result-file={fullSqlFilePath}", db2Backup });
                }
                else
                {
                    //Si loginpath existe usar esta linea de comando para respaldar
                    RunProcess(mysqlDumpFile, new string[] { $"--login-path={config.LoginPath}", "--verbose", "--routines", "--events", "--force", $"--result-file={fullSqlFilePath}", db2Backup });
                }

                // The existence of the result file is the only success test. RunProcess output is
                // not inspected, and --force lets the dump go on past SQL errors.
                if (File.Exists(fullSqlFilePath))
                {
                    //Comprime el respaldo
                    if (CreateZip(Path.Combine(backuppath, carpeta), sqlFile))
                    {
                        // Only a zip made here is recorded. Replication later swaps its extension
                        // for .zip.
                        listZipsFiles.Add(sqlFile);
                        File.Delete(fullSqlFilePath);
                    }

                }
                else
                {
                    Console.WriteLine($"No se generado el backup para la base de datos [{database}]");
                }
            }

        }

        //Crea respaldos en la URI especificada por ReplicationPath
        if (config.ReplicationPath != "")
        {
            if (!CreaRutas(Path.Combine(config.ReplicationPath, carpeta), out errormsg))
            {
                Console.WriteLine(errormsg);
                return;
            }

            foreach (string fileItem in listZipsFiles)
            {
                // A name like name_yyyy_MM_dd_HH_mm_ss.sql becomes name_yyyy_MM_dd_HH_mm_ss.zip,
                // matching what CreateZip produced.
                string fileName = Path.ChangeExtension(fileItem, ".zip");

                string fullZipFilePath = Path.Combine(backuppath, carpeta, fileName);
                // Existing copies at the destination are overwritten.
                File.Copy(fullZipFilePath, Path.Combine(config.ReplicationPath, carpeta, fileName), true);
            }
        }

    }

    /// <summary>
    /// Crea una estructura de carpetas anidadas en todos los niveles.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="error"></param>
    /// <returns></returns>
    internal static bool CreaRutas(string path, out string error)
    {
        error = "";
        try
        {
            // CreateDirectory builds every missing level of the path.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            // The message is printed here and also returned for the caller.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Agrega archivo a un archivo comprimido .zip
    /// </summary>
    /// <param name="path"></param>
    /// <param name="fileToAdd"></param>
    /// <returns></returns>
    internal static bool CreateZip(string path, string fileToAdd)
    {
        try
        {
            string zipFileName = Path.GetFileNameWithoutExtension(fileToAdd)+".zip";
            string fullFilePath = Path.Combine(path, fileToAdd);
            // ZipArchiveMode.Create fails if the .zip already exists. The catch below then prints
            // the error and returns false, and the raw .sql file is kept.
            using (ZipArchive archive = ZipFile.Open(Path.Combine(path, zipFileName), ZipArchiveMode.Create))
            {
                // The entry holds only the bare file name, so the archive carries no folder
                // structure.
                archive.CreateEntryFromFile(fullFilePath, Path.GetFileName(fullFilePath));
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ejecuta un comando como si se estuviera usando un prompt
    /// </summary>
    /// <param name="_Command">Comando a ejecutar</param>
    /// <returns>Respuesta obtenida</returns>
    internal static string RunCommand(string _Command)
    {
        // Running through cmd /c applies shell parsing to the whole command line.
        ProcessStartInfo _ProcessStartInfo = new ProcessStartInfo("cmd", "/c " + _Command);
        _ProcessStartInfo.RedirectStandardOutput = true;
        _ProcessStartInfo.UseShellExecute = false;

        //Cambiar a true para no mostrar la consola de comandos
        _ProcessStartInfo.CreateNoWindow = false;

        Process _Process = new Process();
        _Process.StartInfo = _ProcessStartInfo;
        _Process.Start();

        string _Result = _Process.StandardOutput.ReadToEnd();
        Console.WriteLine(_Result);
        return _Result;
    }

    /// <summary>
    /// Ejecuta un programa pasando cada argumento por separado, sin usar el prompt
    /// </summary>
    /// <param name="_FileName">Programa a ejecutar</param>
    /// <param name="_Arguments">Argumentos del programa</param>
    /// <returns>Respuesta obtenida</returns>
    internal static string RunProcess(string _FileName, IEnumerable<string> _Arguments)
    {
        try
        {
            // ArgumentList hands each argument over as is, so paths with spaces or a password with
            // shell characters need no quoting.
            ProcessStartInfo _ProcessStartInfo = new ProcessStartInfo(_FileName);
            foreach (string _Argument in _Arguments)
                _ProcessStartInfo.ArgumentList.Add(_Argument);
            _ProcessStartInfo.RedirectStandardOutput = true;
            _ProcessStartInfo.UseShellExecute = false;
            _ProcessStartInfo.CreateNoWindow = false;

            using Process _Process = new Process();
            _Process.StartInfo = _ProcessStartInfo;
            _Process.Start();

            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the child. Standard error is not redirected and goes straight to the console.
            string _Result = _Process.StandardOutput.ReadToEnd();
            _Process.WaitForExit();
            Console.WriteLine(_Result);
            return _Result;
        }
        catch (Exception ex)
        {
            // A start failure, such as a missing executable, is printed and yields an empty
            // result.
            Console.WriteLine(ex.Message);
            return "";
        }
    }
}


public class config
{
    private string conectionstring = "";
    public string ConectionString
    {

        get { return conectionstring; }
        set
        {

            string key = "", val = "";
            conectionstring = value;

            foreach (string item in value.Split(';'))
            {
                // Splitting with a limit of 2 keeps any '=' inside the value. Keys are matched
                // case-insensitively, and unknown keys are ignored.
                string[] keyValueArray = item.Split('=', 2);
                key = keyValueArray[0].Trim().ToLower();
                if (keyValueArray.Length > 1)
                {
                    val = keyValueArray[1];

                    switch (key)
                    {
                        case "server":
                            this.Host = val;
                            break;
                        case "port":
                            // An unparsable port leaves the existing Port unchanged. For example,
                            // "Server=db;Port=x;Uid=u" sets Host and User only.
                            if (uint.TryParse(val, out uint p))
                            {
                                this.Port = p;
                            }
                            break;
                        case "uid":
                            this.User = val;
                            break;
                        case "pwd":
                            this.Password = val;
                            break;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Ruta en donde se guarda el backup de la BD
    /// </summary>
    public string BackupsPath { get; set; } = "";

    /// <summary>
    /// Ruta en donde se guardara una copia del backup. Es útil para copiar los archivos de respaldo en la nube
    /// </summary>
    public string ReplicationPath { get; set; } = "";
    /// <summary>
    /// Si se ha definido previamente permite ejecutar el mysqldump sin necesidad de indicar usuario y password
    /// https://dev.mysql.com/doc/refman/8.0/en/mysql-config-editor.html
    /// </summary>
    public string LoginPath { get; set; } = "";
    /// <summary>
    /// Host de la BD a respaldar
    /// </summary>
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// Puerto de la BD a respaldar
    /// </summary>
    public uint Port { get; set; } = 3306;
    /// <summary>
    /// Usuario para conectarse a la BD
    /// </summary>
    public string User { get; set; } = string.Empty;
    /// <summary>
    /// Passwor dpara conectarse a la BD
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Array de BD a respaldar
    /// </summary>
    public string[] DataBases { get; set; } = new string[] { "" };
}
