/*
 * Shared test plumbing. Build finds the solution root, hands out free loopback ports and temp
 * folders, and starts built programs under mono with the stubs folder first on PATH. Service
 * copies the service's build output into a folder of its own, writes Config as sync_config.json on
 * every Start or Run, and talks to the local panel over HTTP. Cloud and Rk7 start their own
 * processes on free ports with their own data folders. The usual order is construct, optionally
 * write the card base or change Config, then Start or Run, and finally Dispose, which kills the
 * process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WebRepSyncService.Tests;

/// <summary>Paths of the built programs and small shared helpers.</summary>
public static class Build
{
    /// <summary>
    /// Resolved once, on first use of Build, by walking up from the test assembly's folder to the
    /// one holding the solution file.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string ServiceOut = Path.Combine(Root, "src", "bin", "Debug");
    public static readonly string Stubs = Path.Combine(Root, "stubs");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WebRepSyncService.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// Binding port 0 lets the system choose an unused loopback port. It is released at once so the
    /// service or another process can bind it later.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string TempDir()
    {
        // A GUID in "N" format (32 hex digits) keeps parallel tests from sharing a folder.
        string dir = Path.Combine(Path.GetTempPath(), "wrs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void CopyDir(string from, string to)
    {
        // Directories are created first so every File.Copy below has its target folder. Each path
        // is mapped by replacing from with to, and existing files are overwritten.
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(from, to));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(from, to), true);
    }

    /// <summary>
    /// Polls every 200 ms until the condition holds or time runs out. An exception counts as "not
    /// yet", which lets callers probe servers that are not yet listening and files that do not yet
    /// exist.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            try { if (condition()) return true; } catch { }
            Thread.Sleep(200);
        }
        return false;
    }

    /// <summary>Runs a built .exe under mono with stubs/ first on PATH; its output is drained in the background unless the caller reads it.</summary>
    public static Process Start(string exe, string args, string workDir, bool stdin = false, bool readOutput = false)
    {
        // The exe path is quoted for mono, but args pass through as given, so callers quote their
        // own paths.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            RedirectStandardInput = stdin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // With the stubs first, any command the child looks up on PATH resolves to a stub when one
        // of that name exists there. The colon is the Unix path separator.
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        var p = Process.Start(psi);
        // Stderr is always drained and discarded in the background, so a chatty child never blocks
        // on a full pipe.
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        // Callers that want stdout get it unread, to read synchronously. Starting the async read
        // as well would make a later synchronous read throw.
        if (readOutput) return p;
        p.OutputDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        return p;
    }

    public static void Kill(Process p)
    {
        // Kill(true) ends the whole process tree and waits up to 5 s. Errors, such as the process
        // exiting in between, are ignored.
        try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(5000); } } catch { }
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument so it can be kept after parsing.
    /// </summary>
    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
}

/// <summary>One copy of the service's build output in a temp folder of its own, with its config.</summary>
public sealed class Service : IDisposable
{
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    public readonly string Dir = Build.TempDir();
    public readonly int Port = Build.FreePort();
    public readonly Dictionary<string, object> Config;
    public Process Process;

    /// <summary>
    /// Every server and URL in the defaults gets its own free loopback port, so a test reaches only
    /// what its settings dictionaries supply.
    /// </summary>
    public Service(params Dictionary<string, object>[] settings)
    {
        Build.CopyDir(Build.ServiceOut, Dir);
        Config = new Dictionary<string, object>
        {
            ["local_web_port"] = Port,
            ["cardserv_host"] = "127.0.0.1",
            ["web_sync_url"] = $"http://127.0.0.1:{Build.FreePort()}/api/loyalty/sync-cards",
            ["sql_server"] = "127.0.0.1," + Build.FreePort(),
            ["rk7_ref_url"] = $"http://127.0.0.1:{Build.FreePort()}/rk7api/v0/xmlinterface.xml",
        };
        // Dictionaries are applied in order, so later ones override earlier ones and the defaults.
        foreach (var kv in settings.SelectMany(d => d)) Config[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this is set in time despite its
    /// position.
    /// </summary>
    public string ConfigFileName = "sync_config.json";

    public Service Start()
    {
        WriteConfig();
        // Stdin is redirected so Stop can write the newline that ends the console run.
        Process = Build.Start(Path.Combine(Dir, "WebRepSyncService.exe"), "--console", Dir, stdin: true);
        // WaitFor swallows connection errors while the panel starts, so this waits up to 30 s for
        // the first 200.
        Assert.True(Build.WaitFor(() => Get("/api/status").Status == 200), "the panel did not answer");
        return this;
    }

    public void WriteConfig() => File.WriteAllText(Path.Combine(Dir, ConfigFileName), JsonSerializer.Serialize(Config));

    /// <summary>Writes the newline that stops the console run and waits for the exit.</summary>
    public void Stop()
    {
        Process.StandardInput.WriteLine();
        Process.StandardInput.Flush();
        Assert.True(Process.WaitForExit(20000), "the service did not stop");
    }

    /// <summary>Runs a one-shot command (--version, --test-web, ...) and returns what it prints.</summary>
    public string Run(string args)
    {
        // The one-shot command reads the config file too, so the current Config is written first.
        WriteConfig();
        using var p = Build.Start(Path.Combine(Dir, "WebRepSyncService.exe"), args, Dir, readOutput: true);
        // Stdout is read to the end before waiting, so a long report cannot fill the pipe and
        // stall the exit. Up to 120 s is allowed.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120000));
        return output;
    }

    public (int Status, string Body) Get(string path) => Send(HttpMethod.Get, path, null);

    public (int Status, string Body) Post(string path, string body) => Send(HttpMethod.Post, path, body);

    public (int Status, string Body) Send(HttpMethod method, string path, string body)
    {
        var req = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        // Bodies go as UTF-8 text/plain even when they hold JSON, and a null body sends no
        // content.
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "text/plain");
        // HttpClient.Send does not throw on error statuses, so they come back as values for tests
        // to assert on.
        using var resp = Http.Send(req);
        return ((int)resp.StatusCode, resp.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Parsed regardless of status, so error replies with JSON bodies can be inspected.
    /// </summary>
    public JsonElement GetJson(string path) => Build.Json(Get(path).Body);

    public JsonElement PostJson(string path, string body) => Build.Json(Post(path, body).Body);

    public string ReadFile(string name) => File.ReadAllText(Path.Combine(Dir, name));

    /// <summary>Puts the card base that stubs/CscSyncWorker ships (or the given one) in the service's folder.</summary>
    public void WriteCardBase(string json = null) => File.WriteAllText(Path.Combine(Dir, "cardbase.json"),
        json ?? File.ReadAllText(Path.Combine(Build.Stubs, "CscSyncWorker", "sample_cardbase.json")));

    public JsonElement CardBase() => Build.Json(ReadFile("cardbase.json"));

    public JsonElement SavedConfig() => Build.Json(ReadFile("sync_config.json"));

    public string Log()
    {
        // The log file is named by the local date. ReadWrite sharing lets it be read while the
        // service still holds it open for writing.
        string path = Path.Combine(Dir, "logs", $"sync_{DateTime.Now:yyyyMMdd}.log");
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>
    /// A log not yet created throws inside WaitFor and counts as "not yet".
    /// </summary>
    public bool LogHas(string text, int seconds = 30) => Build.WaitFor(() => Log().Contains(text), seconds);

    public void Dispose()
    {
        // Process stays null when only Run was used.
        if (Process != null) Build.Kill(Process);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The cloud stand-in (stubs/HorecaCloud) on a port and data folder of its own.</summary>
public sealed class Cloud : IDisposable
{
    static readonly HttpClient Http = new HttpClient();

    public readonly int Port = Build.FreePort();
    public readonly string Dir = Build.TempDir();
    public readonly string Key = "cloud-test-key";
    readonly Process process;

    public Cloud()
    {
        // The cloud gets its port, the API key and its data folder, under which Result and
        // Received look for files.
        process = Build.Start(Path.Combine(Build.Stubs, "HorecaCloud", "bin", "Debug", "HorecaCloud.exe"), $"{Port} {Key} \"{Dir}\"", Dir);
        // Ready once /health succeeds. Refused connections throw and are retried by WaitFor.
        Assert.True(Build.WaitFor(() => Http.GetAsync($"http://127.0.0.1:{Port}/health").Result.IsSuccessStatusCode), "the cloud stand-in did not start");
    }

    /// <summary>The service settings that point it at this cloud.</summary>
    public Dictionary<string, object> Settings() => new()
    {
        ["web_sync_url"] = $"http://127.0.0.1:{Port}/api/loyalty/sync-cards",
        ["web_api_key"] = Key,
        ["restaurant_id"] = "REST_1",
    };

    /// <summary>Queues one command for REST_1 and returns its id; paramsKey "parameters" and a string value are passed as given.</summary>
    public int Queue(string command, object parameters = null, string paramsKey = "params")
    {
        // Null parameters become an empty object. A string is serialised as a JSON string, not
        // parsed.
        var body = new Dictionary<string, object> { ["restaurant_id"] = "REST_1", ["command"] = command, [paramsKey] = parameters ?? new { } };
        var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Port}/api/loyalty/service-commands")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // Uses the cloud's own key, so queueing works even when the service is configured with a
        // wrong one.
        req.Headers.Add("X-API-Key", Key);
        using var resp = Http.Send(req);
        // The returned id names the result file that Result waits for.
        return Build.Json(resp.Content.ReadAsStringAsync().Result).GetProperty("id").GetInt32();
    }

    /// <summary>Waits for the reported result of a command.</summary>
    public JsonElement Result(int id, int seconds = 40) => WaitJson(Path.Combine(Dir, "results", id + ".json"), seconds);

    /// <summary>Waits for the n-th body received on sync-cards or push-data.</summary>
    public JsonElement Received(string name, int n = 1, int seconds = 40) => WaitJson(Path.Combine(Dir, "received", $"{name}-{n}.json"), seconds);

    /// <summary>
    /// Checks once without waiting, so callers pause first.
    /// </summary>
    public bool HasReceived(string name) => File.Exists(Path.Combine(Dir, "received", name + "-1.json"));

    static JsonElement WaitJson(string path, int seconds)
    {
        Assert.True(Build.WaitFor(() => File.Exists(path), seconds), "not written: " + path);
        JsonElement result = default;
        // The file can exist before it is fully written, so parsing is retried for up to 5 s until
        // it succeeds.
        Assert.True(Build.WaitFor(() => { result = Build.Json(File.ReadAllText(path)); return true; }, 5));
        return result;
    }

    public void Dispose()
    {
        Build.Kill(process);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The RK7 SQL Server and XML interface stand-in (stubs/Rk7Server) over SQLite files of its own.</summary>
public sealed class Rk7 : IDisposable
{
    static readonly string Stub = Path.Combine(Build.Stubs, "Rk7Server");
    public readonly int TdsPort = Build.FreePort(), XmlPort = Build.FreePort();
    public readonly string Dir = Build.TempDir();
    readonly Process process;

    /// <summary>Starts with database RK7 holding the schema and, when asked, the sample data.</summary>
    public Rk7(bool sampleData = true)
    {
        // RK7.db gets schema.sql and, when asked, sample_data.sql, loaded before the server
        // starts.
        Load("RK7", sampleData ? new[] { "schema.sql", "sample_data.sql" } : new[] { "schema.sql" });
        // These credentials and the database name RK7 match what Settings hands to the service.
        process = Build.Start(Path.Combine(Stub, "bin", "Debug", "Rk7Server.exe"), $"{TdsPort} {XmlPort} \"{Dir}\" sa sql-pw HTTP_USER xml-pw RK7", Dir);
        // Ready as soon as the TDS port accepts a TCP connection. The probe client is disposed on
        // each try.
        Assert.True(Build.WaitFor(() => { using var c = new TcpClient("127.0.0.1", TdsPort); return true; }), "the RK7 stand-in did not start");
    }

    /// <summary>Runs the stand-in's own scripts into database NAME.</summary>
    public void Load(string name, params string[] scripts)
    {
        // --load takes the database file and then the scripts, all quoted and resolved from the
        // stub folder. A nonzero exit or a 30 s timeout fails the test.
        string args = $"--load \"{Path.Combine(Dir, name + ".db")}\" " + string.Join(" ", scripts.Select(s => $"\"{Path.Combine(Stub, s)}\""));
        using var p = Build.Start(Path.Combine(Stub, "bin", "Debug", "Rk7Server.exe"), args, Dir);
        Assert.True(p.WaitForExit(30000) && p.ExitCode == 0);
    }

    public Dictionary<string, object> Settings() => new()
    {
        ["sql_server"] = "127.0.0.1," + TdsPort, ["sql_database"] = "RK7", ["sql_user"] = "sa", ["sql_password"] = "sql-pw",
        ["rk7_ref_url"] = $"http://127.0.0.1:{XmlPort}/rk7api/v0/xmlinterface.xml", ["rk7_ref_user"] = "HTTP_USER", ["rk7_ref_password"] = "xml-pw",
    };

    public void Dispose()
    {
        Build.Kill(process);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
