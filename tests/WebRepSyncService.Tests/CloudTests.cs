/*
 * Tests of the service's cloud side: the endpoint check in its one-shot and panel forms, and
 * command handling by timer and by --poll-once. Commands are queued on the cloud process, and
 * their outcomes are read from the result files it writes. Each assertion therefore waits until
 * the service has reported back.
 */
namespace WebRepSyncService.Tests;

/// <summary>Cloud endpoint check and command polling against the cloud stand-in.</summary>
public class CloudTests
{
    [Fact]
    public void TestWebReachesAllSixEndpoints()
    {
        using var cloud = new Cloud();
        using var svc = new Service(cloud.Settings());
        // --test-web prints a JSON report on stdout, which Run captures whole.
        var result = Build.Json(svc.Run("--test-web"));
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal(6, result.GetProperty("total_tested").GetInt32());
        Assert.Equal(6, result.GetProperty("success_count").GetInt32());
    }

    [Fact]
    public void PanelEndpointCheckCountsWrongKeyAnswersAsReachable()
    {
        using var cloud = new Cloud();
        var settings = cloud.Settings();
        settings["web_api_key"] = "wrong";
        using var svc = new Service(settings).Start();
        var result = svc.GetJson("/api/web/test-endpoints");
        // All six count as reachable even though four answered 401, so any HTTP answer counts. The
        // second and sixth endpoints answer 200 even with the wrong key.
        Assert.Equal(6, result.GetProperty("success_count").GetInt32());
        var codes = result.GetProperty("endpoints").EnumerateArray().Select(e => e.GetProperty("status_code").GetInt32()).ToArray();
        Assert.Equal(new[] { 401, 200, 401, 401, 401, 200 }, codes);
    }

    [Fact]
    public void TestWebWithNothingListeningFails()
    {
        // With default settings, web_sync_url points at a free port nobody listens on. No endpoint
        // gets an HTTP answer, so each reports status code 0.
        using var svc = new Service();
        var result = Build.Json(svc.Run("--test-web"));
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.All(result.GetProperty("endpoints").EnumerateArray(), e => Assert.Equal(0, e.GetProperty("status_code").GetInt32()));
    }

    [Fact]
    public void TimerPollsCommandsAndReportsResults()
    {
        using var cloud = new Cloud();
        var settings = cloud.Settings();
        settings["command_interval_seconds"] = 1;
        using var svc = new Service(settings).Start();
        // With a one-second interval, the timer picks these up without any trigger.
        int lang = cloud.Queue("SET_LANGUAGE", new { language = "EN" });
        int level = cloud.Queue("SET_LOG_LEVEL", new { log_level = "warn" });

        var langResult = cloud.Result(lang);
        Assert.Equal("completed", langResult.GetProperty("status").GetString());
        // The language comes back in lower case and the log level in upper case, whatever case the
        // command used.
        Assert.Equal("en", langResult.GetProperty("result").GetProperty("language").GetString());
        Assert.Equal("WARN", cloud.Result(level).GetProperty("result").GetProperty("log_level").GetString());

        var status = svc.GetJson("/api/status");
        Assert.Equal("en", status.GetProperty("language").GetString());
        Assert.Equal("WARN", status.GetProperty("log_level").GetString());
        // The new log level is also written to sync_config.json.
        Assert.Equal("WARN", svc.SavedConfig().GetProperty("log_level").GetString());
    }

    [Fact]
    public void PollOnceRunsEachCommandKindAndReportsFailures()
    {
        using var cloud = new Cloud();
        using var svc = new Service(cloud.Settings());
        int sync = cloud.Queue("FORCE_SYNC");
        int unknown = cloud.Queue("MAKE_COFFEE");
        // Here the parameters go under "parameters" as a JSON string, not as an object under
        // "params", and the command still completes.
        int lang = cloud.Queue("SET_LANGUAGE", "{\"language\":\"ru\"}", "parameters");
        // With the default empty parameters there is no package_url, so HOT_UPDATE fails.
        int update = cloud.Queue("HOT_UPDATE");

        Assert.Contains("\"polled\":true", svc.Run("--poll-once"));

        Assert.Equal("sync_queued", cloud.Result(sync).GetProperty("result").GetProperty("status").GetString());
        var failed = cloud.Result(unknown);
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Equal("Unknown command: MAKE_COFFEE", failed.GetProperty("error").GetString());
        Assert.Equal("completed", cloud.Result(lang).GetProperty("status").GetString());
        Assert.Equal("ru", svc.SavedConfig().GetProperty("language").GetString());
        var noUrl = cloud.Result(update);
        Assert.Equal("failed", noUrl.GetProperty("status").GetString());
        Assert.Equal("Missing package_url parameter", noUrl.GetProperty("error").GetString());
    }
}
