/*
 * Exercises the service's local SQL path and its handling of queued cloud commands. Rk7 supplies a
 * database with sample rows unless sampleData is false, and Load adds extra named databases from
 * SQL scripts. Cloud receives pushed data, queues commands and returns the outcome the service
 * reported for each. Both Settings dictionaries are passed to Service, together with any
 * overrides. Tests either run one-shot commands (--test-sql, --poll-once) or Start the service and
 * let its periodic SQL sync and command poll reach the cloud.
 */
namespace WebRepSyncService.Tests;

/// <summary>SQL test, scan and sync, and RK7_REF_ commands, against the RK7 stand-in and the cloud stand-in.</summary>
public class SqlTests
{
    [Fact]
    public void TestSqlReportsVersionOrTheLoginError()
    {
        using var rk7 = new Rk7(sampleData: false);
        using var svc = new Service(rk7.Settings());
        // --test-sql prints a JSON object, which Build.Json parses; with correct settings it names
        // the database and a version string that comes from SQLite here.
        var ok = Build.Json(svc.Run("--test-sql"));
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal("RK7", ok.GetProperty("database").GetString());
        Assert.Contains("SQLite", ok.GetProperty("version").GetString());

        // Config is changed between runs of the one-shot command, so a wrong password yields ok
        // false carrying the login error text.
        svc.Config["sql_password"] = "wrong";
        var badLogin = Build.Json(svc.Run("--test-sql"));
        Assert.False(badLogin.GetProperty("ok").GetBoolean());
        Assert.Contains("Login failed for user 'sa'.", badLogin.GetProperty("error").GetString());

        // The password is restored first so this failure comes from the missing database alone.
        svc.Config["sql_password"] = "sql-pw";
        svc.Config["sql_database"] = "NoSuchDb";
        var noDb = Build.Json(svc.Run("--test-sql"));
        Assert.False(noDb.GetProperty("ok").GetBoolean());
        Assert.Contains("Cannot open database \"NoSuchDb\"", noDb.GetProperty("error").GetString());
    }

    [Fact]
    public void PanelTestsConnectionAndListsDatabases()
    {
        using var rk7 = new Rk7(sampleData: false);
        // Loads two extra databases whose names sort on either side of RK7, so the list check
        // shows the result is sorted by name rather than given in load order.
        rk7.Load("Zeta", "schema.sql");
        rk7.Load("Alpha", "schema.sql");
        using var svc = new Service(rk7.Settings()).Start();
        Assert.Equal("RK7", svc.GetJson("/api/sql/test").GetProperty("database").GetString());
        var dbs = svc.GetJson("/api/sql/databases");
        Assert.True(dbs.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "Alpha", "RK7", "Zeta" }, dbs.GetProperty("databases").EnumerateArray().Select(d => d.GetString()));
    }

    [Fact]
    public void ManualSqlSyncPostsTheWindowsRows()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7();
        using var svc = new Service(cloud.Settings(), rk7.Settings()).Start();
        // A manual sync pushes one payload to push-data, holding one list per table.
        Assert.True(svc.PostJson("/api/sql/sync", "").GetProperty("ok").GetBoolean());

        var data = cloud.Received("push-data");
        // Visits collects the distinct visit numbers of a list, sorted, so several rows for one
        // visit count once.
        long[] Visits(string list) => data.GetProperty(list).EnumerateArray().Select(r => r.GetProperty("visit").GetInt64()).Distinct().OrderBy(v => v).ToArray();
        Assert.Equal(new long[] { 5001, 5002 }, Visits("checks"));
        Assert.Equal(new long[] { 5001, 5002 }, Visits("dishes"));
        Assert.Equal(new long[] { 5001 }, Visits("voids"));
        Assert.Single(data.GetProperty("shifts").EnumerateArray());
        var payments = data.GetProperty("payments").EnumerateArray().Select(p => p.GetProperty("paymentname").GetString()).OrderBy(n => n);
        // Names are sorted before comparing so row order does not matter.
        Assert.Equal(new[] { "Karte", "Maksājums (7)", "Skaidra nauda" }, payments);
        var log = data.GetProperty("operationlog").EnumerateArray().ToArray();
        // Operation log entries are compared in the order they were sent, not sorted: optype 309
        // comes before 203.
        Assert.Equal(new[] { 309, 203 }, log.Select(o => o.GetProperty("optype").GetInt32()));
        Assert.Equal(new[] { "Viesmīlis Toms", "Operator #9" }, log.Select(o => o.GetProperty("operator_name").GetString()));
        Assert.Equal(new[] { "Kafija", "Zupa" }, data.GetProperty("menuitems").EnumerateArray().Select(m => m.GetProperty("name").GetString()).OrderBy(n => n));
        Assert.Equal(11.5, data.GetProperty("checks")[0].GetProperty("payfiscalsum").GetDouble());
        // last_sql_sync shows - until a sync has finished, so a change shows the sync window was
        // recorded.
        Assert.True(Build.WaitFor(() => svc.GetJson("/api/status").GetProperty("last_sql_sync").GetString() != "-"));
    }

    [Fact]
    public void PeriodicSqlSyncPostsTheSampleData()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7();
        using var svc = new Service(cloud.Settings(), rk7.Settings()).Start();
        // Nothing is triggered by hand here: the periodic run alone must push both sample checks
        // within 60 seconds.
        Assert.Equal(2, cloud.Received("push-data", seconds: 60).GetProperty("checks").GetArrayLength());
        Assert.Contains("Sākam periodisko lokālo SQL datu sinhronizāciju", svc.Log());
    }

    [Fact]
    public void PeriodicRunPostsNothingForAnEmptyWindowButManualRunDoes()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7(sampleData: false);
        // log_level DEBUG is set so that the empty-window message waited for below can appear in
        // the log.
        using var svc = new Service(cloud.Settings(), rk7.Settings(), new Dictionary<string, object> { ["log_level"] = "DEBUG" }).Start();
        Assert.True(svc.LogHas("[SQL SYNC] Jaunu čeku vai maiņu nav", 60));
        // The periodic run skips the push when there are no new checks or shifts, while the manual
        // sync below still pushes a payload with zero checks.
        Assert.False(cloud.HasReceived("push-data"));
        svc.Post("/api/sql/sync", "");
        Assert.Equal(0, cloud.Received("push-data").GetProperty("checks").GetArrayLength());
    }

    [Fact]
    public void PeriodicRunPostsVoidsWithoutReceiptsAndAFailedReceiptQueryKeepsTheWindow()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7(sampleData: false);
        string voids = Path.Combine(rk7.Dir, "voids.sql"), noChecks = Path.Combine(rk7.Dir, "nochecks.sql");
        // VOIDS holds a void and its operation log entry from five minutes ago but no receipts;
        // NOCHECKS drops PRINTCHECKS so its receipt query fails.
        File.WriteAllText(voids, "INSERT INTO DISHVOIDS VALUES (6001, 1, 1, 102, 'Kafija', 1, 2.5, datetime('now', 'localtime', '-5 minutes'), 2, 0, 1);\n" +
            "INSERT INTO OPERATIONLOG VALUES (1, 6001, 1, datetime('now', 'localtime', '-5 minutes'), 309, 2, 'void Kafija', 102);");
        File.WriteAllText(noChecks, "DROP TABLE PRINTCHECKS;\nINSERT INTO GLOBALSHIFTS VALUES (1, 43, '{B1}', date('now', 'localtime'), 0);");
        rk7.Load("VOIDS", "schema.sql", voids);
        rk7.Load("NOCHECKS", "schema.sql", noChecks);
        using var svc = new Service(cloud.Settings(), rk7.Settings(), new Dictionary<string, object> { ["sql_database"] = "VOIDS" }).Start();

        var data = cloud.Received("push-data", seconds: 60);
        // Voids and operation log rows are pushed even though there are no checks.
        Assert.Equal(0, data.GetProperty("checks").GetArrayLength());
        Assert.Equal(6001, data.GetProperty("voids")[0].GetProperty("visit").GetInt64());
        Assert.Equal(309, data.GetProperty("operationlog")[0].GetProperty("optype").GetInt32());

        string window = null;
        // window keeps the recorded last_sql_sync; after switching to NOCHECKS a manual sync fails
        // and logs its failure line, and the window must not advance.
        Assert.True(Build.WaitFor(() => (window = svc.GetJson("/api/status").GetProperty("last_sql_sync").GetString()) != "-"));
        svc.Post("/api/sql/config", "{\"sql_database\":\"NOCHECKS\"}");
        svc.Post("/api/sql/sync", "");
        Assert.True(svc.LogHas("[SQL SYNC KĻŪDA]"));
        Assert.Equal(window, svc.GetJson("/api/status").GetProperty("last_sql_sync").GetString());
    }

    [Fact]
    public void SqlCommandsReportTheirResults()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7();
        // A one-second command interval makes the service poll the queue quickly; three commands
        // are queued and each result is looked up by its id.
        using var svc = new Service(cloud.Settings(), rk7.Settings(), new Dictionary<string, object> { ["command_interval_seconds"] = 1 }).Start();
        int test = cloud.Queue("SQL_TEST_CONNECTION");
        int scan = cloud.Queue("SQL_SCAN_DATABASES");
        int sync = cloud.Queue("SQL_SYNC");

        Assert.Equal("RK7", cloud.Result(test).GetProperty("result").GetProperty("database").GetString());
        Assert.Equal("RK7", cloud.Result(scan).GetProperty("result").GetProperty("databases")[0].GetString());
        var synced = cloud.Result(sync);
        Assert.Equal("completed", synced.GetProperty("status").GetString());
        // SQL_SYNC is reported completed once the sync is queued, and the data then arrives at
        // push-data on its own.
        Assert.Equal("sql_sync_queued", synced.GetProperty("result").GetProperty("status").GetString());
        Assert.Equal(2, cloud.Received("push-data").GetProperty("checks").GetArrayLength());
    }

    [Fact]
    public void Rk7RefCommandReportsTheMenuItemsOrTheFailure()
    {
        using var cloud = new Cloud();
        using var rk7 = new Rk7();
        using var svc = new Service(cloud.Settings(), rk7.Settings());
        int menu = cloud.Queue("RK7_REF_MENUITEMS");
        // --poll-once runs the queued commands once, so no Start is needed.
        svc.Run("--poll-once");
        var result = cloud.Result(menu);
        Assert.Equal("completed", result.GetProperty("status").GetString());
        string xml = result.GetProperty("result").GetProperty("rk7_response_xml").GetString();
        Assert.Contains("<RK7Reference Name=\"MenuItems\">", xml);
        Assert.Contains("NAME=\"Zupa\"", xml);

        // A wrong reference password makes the request fail with HTTP 401, which the cloud must
        // receive as a failed result with the status in the error text.
        svc.Config["rk7_ref_password"] = "wrong";
        Directory.CreateDirectory(Path.Combine(svc.Dir, "logs"));
        int refused = cloud.Queue("RK7_REF_ANYTHING");
        svc.Run("--poll-once");
        var failed = cloud.Result(refused);
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Contains("(401)", failed.GetProperty("error").GetString());
        Assert.Contains("ExecuteLocalRk7RefXml local REFSRV error: The remote server returned an error: (401)", svc.Log());
    }
}
