/*
 * Drives the built service end to end through its command line and HTTP panel, with no database or
 * cloud server configured. Each test builds a Service in its own directory, optionally seeding
 * config values. It then either runs one command or starts the process and talks to it over HTTP
 * on svc.Port. Start must come before any Get or Post, and each Service is disposed by its using.
 * The tests check the start and stop log lines, the written shortcut files, settings saved to
 * disk, CORS headers and the origin check on POST.
 */
using System.Diagnostics;

namespace WebRepSyncService.Tests;

/// <summary>The jobs that need no stand-in: start and stop, panel, config and settings.</summary>
public class ServiceTests
{
    [Fact]
    public void VersionPrintsTheVersion()
    {
        using var svc = new Service();
        // --version is a one-shot run; Trim drops surrounding whitespace so only the version text
        // is compared.
        Assert.Equal("v1.237.0", svc.Run("--version").Trim());
    }

    [Fact]
    public void ConsoleStartReadsFallbackConfigWithAliasesServesPanelAndStopsOnEnter()
    {
        // Seeds the fallback keys server_host, server_port and web_url, and the removals below
        // take out cardserv_host and web_sync_url, so the status checks show the fallback names
        // are read.
        using var svc = new Service(new Dictionary<string, object>
        {
            ["restaurant_id"] = "REST_T", ["language"] = "en", ["server_host"] = "cards.local", ["server_port"] = 4000,
            ["web_url"] = "http://127.0.0.1:1/api/loyalty/sync-cards", ["sql_database"] = "DB_T",
        });
        svc.Config.Remove("cardserv_host");
        svc.Config.Remove("web_sync_url");
        svc.ConfigFileName = "web_rep_sync_config.json";
        svc.Start();

        var page = svc.Get("/");
        Assert.Equal(200, page.Status);
        Assert.Contains("<title>WebRep Sync Diagnostic Tester", page.Body);
        foreach (var tab in new[] { "overview", "sql", "cards", "logs" }) Assert.Contains($"id=\"btn-tab-{tab}\"", page.Body);

        var status = svc.GetJson("/api/status");
        Assert.Equal("REST_T", status.GetProperty("restaurant_id").GetString());
        Assert.Equal("cards.local", status.GetProperty("cardserv_host").GetString());
        Assert.Equal(4000, status.GetProperty("cardserv_port").GetInt32());
        // sql_push_url is derived from web_url: same scheme, host and port, with the sync-cards
        // path replaced by /api/rk7-sync/push-data.
        Assert.Equal("http://127.0.0.1:1/api/rk7-sync/push-data", status.GetProperty("sql_push_url").GetString());
        Assert.Equal("DB_T", status.GetProperty("sql_database").GetString());

        // Both shortcut files must point at the port the panel actually bound, read back from
        // svc.Port.
        Assert.Contains($"URL=http://127.0.0.1:{svc.Port}/", svc.ReadFile("WebRep Sync Local Tester.url"));
        Assert.Contains($"url=http://127.0.0.1:{svc.Port}/", svc.ReadFile("Local_Diagnostic_Tester.html"));
        Assert.Contains("=== WebRep Sync Service started (v1.237.0) ===", svc.Log());
        Assert.Contains(svc.GetJson("/api/logs").GetProperty("logs").EnumerateArray(),
            l => l.GetString().Contains("Config loaded: Restaurant=REST_T, CardServ=cards.local:4000"));

        svc.Stop();
        // After Stop the log must hold the matching stop line carrying the same version as the
        // start line.
        Assert.Contains("=== WebRep Sync Service stopped (v1.237.0) ===", svc.Log());
    }

    [Fact]
    public void LanguageAndLogLevelAreChangedAndSaved()
    {
        using var svc = new Service().Start();

        // Language goes in as EN and reads back as en, while log level goes in lower case and
        // comes back upper case; an unknown level answers 500.
        Assert.True(svc.PostJson("/api/set-language", "{\"language\":\"EN\"}").GetProperty("ok").GetBoolean());
        Assert.Equal("DEBUG", svc.PostJson("/api/set-loglevel", "{\"log_level\":\"debug\"}").GetProperty("log_level").GetString());
        Assert.Equal(500, svc.Post("/api/set-loglevel", "{\"log_level\":\"LOUD\"}").Status);

        var status = svc.GetJson("/api/status");
        Assert.Equal("en", status.GetProperty("language").GetString());
        Assert.Equal("DEBUG", status.GetProperty("log_level").GetString());
        // SavedConfig reads the file back from disk, and rk7_ref_url must come through the rewrite
        // unchanged, so saving keeps keys it was not asked to change.
        var saved = svc.SavedConfig();
        Assert.Equal("en", saved.GetProperty("language").GetString());
        Assert.Equal("DEBUG", saved.GetProperty("log_level").GetString());
        Assert.Equal(svc.Config["rk7_ref_url"], saved.GetProperty("rk7_ref_url").GetString());
    }

    [Fact]
    public void SqlConfigIsSavedAndOtherRoutesAnswer()
    {
        using var svc = new Service().Start();

        var ok = svc.PostJson("/api/sql/config", "{\"sql_server\":\"db.local\",\"sql_database\":\"RK\",\"sql_user\":\"u1\",\"sql_password\":\"p1\",\"sql_sync_interval_minutes\":7,\"sql_sync_mode\":\"full\",\"sql_enabled\":false}");
        Assert.True(ok.GetProperty("ok").GetBoolean());
        var status = svc.GetJson("/api/status");
        Assert.Equal("db.local", status.GetProperty("sql_server").GetString());
        Assert.Equal(7, status.GetProperty("sql_sync_interval_minutes").GetInt32());
        Assert.False(status.GetProperty("sql_enabled").GetBoolean());
        var saved = svc.SavedConfig();
        Assert.Equal("RK", saved.GetProperty("sql_database").GetString());
        Assert.Equal("p1", saved.GetProperty("sql_password").GetString());
        Assert.Equal("full", saved.GetProperty("sql_sync_mode").GetString());

        // Any INFO line shows the log endpoint returns live log text; an unknown API path must
        // give 404.
        Assert.Contains(svc.GetJson("/api/logs").GetProperty("logs").EnumerateArray(), l => l.GetString().Contains("[INFO]"));
        Assert.Equal(404, svc.Get("/api/nothing").Status);

        var client = new HttpClient();
        // A preflight OPTIONS gets 200, with CORS headers that name only the panel's own origin
        // and the three allowed methods.
        var req = new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{svc.Port}/api/status");
        using var resp = client.Send(req);
        Assert.Equal(200, (int)resp.StatusCode);
        Assert.Equal($"http://127.0.0.1:{svc.Port}", resp.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, OPTIONS", resp.Headers.GetValues("Access-Control-Allow-Methods").Single());

        // A POST from a page of another origin is refused; the panel's own page may post.
        int PostFrom(string origin, string server)
        {
            // Sends a partial SQL config carrying only sql_server, with an explicit Origin header,
            // and returns the status code.
            var post = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{svc.Port}/api/sql/config") { Content = new StringContent("{\"sql_server\":\"" + server + "\"}") };
            post.Headers.Add("Origin", origin);
            using var answer = client.Send(post);
            return (int)answer.StatusCode;
        }
        // A foreign origin gets 403 and the stored server stays db.local; localhost on the panel's
        // port is accepted even though the CORS header names 127.0.0.1.
        Assert.Equal(403, PostFrom("http://example.com", "elsewhere"));
        Assert.Equal("db.local", svc.GetJson("/api/status").GetProperty("sql_server").GetString());
        Assert.Equal(200, PostFrom($"http://localhost:{svc.Port}", "db2.local"));
        Assert.Equal("db2.local", svc.SavedConfig().GetProperty("sql_server").GetString());
    }

    [Fact]
    public void ServiceModeServesStatusAndStopsOnKill()
    {
        using var svc = new Service();
        // Service mode starts from a written config file because mono-service launches the
        // executable itself; --no-daemon keeps it in the foreground so p tracks it, and -l names
        // the lock file holding its process id.
        svc.WriteConfig();
        string lockFile = Path.Combine(svc.Dir, "service.lock");
        var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} WebRepSyncService.exe")
        {
            WorkingDirectory = svc.Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        try
        {
            Assert.True(Build.WaitFor(() => svc.Get("/api/status").Status == 200), "the service did not answer");
            // Killing the pid from the lock file must make the service exit within 20 seconds and
            // log its stop line, here in a different wording from the console test, which set
            // language to en.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(p.WaitForExit(20000));
            Assert.Contains("=== WebRep Sync Service apturēts (v1.237.0) ===", svc.Log());
        }
        finally { Build.Kill(p); }
    }
}
