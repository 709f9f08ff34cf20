/*
 * Tests run the built service against a cloud process and a scripted card worker, then check what
 * crosses the wire and what lands on disk. Each test writes cardbase.json into the service folder
 * before Start or Run, because card operations read and change that file. Later assertions read
 * the file back through CardBase. Cloud uploads and command results are files, and the tests wait
 * for them to appear instead of timing the service's polling.
 */
namespace WebRepSyncService.Tests;

/// <summary>Card sync and card operations through the worker stand-in and the cloud stand-in.</summary>
public class CardTests
{
    /// <summary>
    /// Holder name mixing double quotes, a backslash before a quote, a trailing backslash, spaces
    /// and a non-ASCII letter. get_card and CARD_GET must return it unchanged, so any escaping lost
    /// on the way shows up as a mismatch.
    /// </summary>
    const string Holder = "Jānis \"Big\" a\\\"b c\\";

    [Fact]
    public void TriggeredSyncUploadsTheExportAndShowsItsSummary()
    {
        using var cloud = new Cloud();
        using var svc = new Service(cloud.Settings());
        // The card base has to exist before the trigger. The sample base is expected to yield
        // cards 1001, 1002 and 2001 and five folders.
        svc.WriteCardBase();
        svc.Start();
        Assert.True(svc.PostJson("/api/trigger-sync", "").GetProperty("ok").GetBoolean());

        // Waits up to 40 s for the first sync-cards body the cloud saved.
        var body = cloud.Received("sync-cards");
        Assert.Equal("REST_1", body.GetProperty("restaurant_id").GetString());
        Assert.Equal(new[] { "1001", "1002", "2001" }, body.GetProperty("cards").EnumerateArray().Select(c => c.GetProperty("card").GetString()));
        Assert.Equal(5, body.GetProperty("folders").GetArrayLength());

        // The same export is summarised locally: 3 accounts like the three uploaded cards, and 5
        // folders like the uploaded folder array.
        var summary = svc.GetJson("/api/status").GetProperty("last_summary");
        Assert.Equal(3, summary.GetProperty("accounts").GetInt32());
        Assert.Equal(5, summary.GetProperty("folders").GetInt32());
        var folders = svc.GetJson("/api/folders").GetProperty("folders");
        // Folder paths join folder names from the root down with backslashes.
        Assert.Contains(folders.EnumerateArray(), f => f.GetProperty("fullPath").GetString() == "Root\\Klienti\\VIP");
    }

    [Fact]
    public void PeriodicSyncAndForceSyncLogInWithQuotedPassword()
    {
        // Password with a double quote, a space and a trailing backslash. It has to reach the
        // worker login intact, or the sync fails as in the wrong-password test.
        const string password = "pa\"ss w\\";
        using var cloud = new Cloud();
        var settings = cloud.Settings();
        settings["cardserv_password"] = password;
        settings["command_interval_seconds"] = 1;
        using var svc = new Service(settings);
        // The base stores the same password, serialised by JsonSerializer so its quote and
        // backslash are escaped. It holds no cards or folders, yet the summary below reports one
        // folder.
        svc.WriteCardBase("{\"password\":" + System.Text.Json.JsonSerializer.Serialize(password) + "}");
        svc.Start();

        // No trigger is sent: with a one-second command interval, this first upload comes from the
        // periodic sync, which also writes the log line checked next.
        Assert.Equal(1, cloud.Received("sync-cards").GetProperty("summary").GetProperty("folders").GetInt32());
        Assert.Contains("Sākam periodisko sinhronizāciju", svc.Log());
        // FORCE_SYNC_FULL is answered with sync_queued, and the sync it queues produces the second
        // upload, sync-cards-2.
        int id = cloud.Queue("FORCE_SYNC_FULL");
        Assert.Equal("sync_queued", cloud.Result(id).GetProperty("result").GetProperty("status").GetString());
        Assert.Equal(1, cloud.Received("sync-cards", 2).GetProperty("summary").GetProperty("folders").GetInt32());
    }

    [Fact]
    public void WrongPasswordLogsWorkerFailureAndUploadsNothing()
    {
        using var cloud = new Cloud();
        var settings = cloud.Settings();
        settings["cardserv_password"] = "wrong";
        using var svc = new Service(settings);
        svc.WriteCardBase();
        svc.Start();
        svc.Post("/api/trigger-sync", "");
        Assert.True(svc.LogHas("CscSyncWorker failed (code 1): Login failed for user 'Operator'"));
        // HasReceived does not wait, so the pause gives any upload after the failure time to
        // appear before asserting there was none.
        Thread.Sleep(1000);
        Assert.False(cloud.HasReceived("sync-cards"));
    }

    [Fact]
    public void PanelCardOperationsChangeTheBase()
    {
        using var svc = new Service();
        svc.WriteCardBase();
        svc.Start();
        JsonElement Worker(string body) => svc.PostJson("/api/test-worker", body);

        var status = Worker("{\"action\":\"status\"}");
        Assert.True(status.GetProperty("ok").GetBoolean());
        // The port is not in the test config, so it comes from the service's own default.
        Assert.Equal("127.0.0.1:3052", status.GetProperty("server").GetString());

        var upsert = new Dictionary<string, object> { ["action"] = "upsert_card", ["card_number"] = "555", ["person_name"] = Holder, ["folder"] = 2, ["pay_limit"] = 10, ["stop_date"] = "31.12.2030" };
        Assert.True(Worker(System.Text.Json.JsonSerializer.Serialize(upsert)).GetProperty("ok").GetBoolean());
        var card = Worker("{\"action\":\"get_card\",\"card_number\":\"555\"}");
        Assert.Equal(Holder, card.GetProperty("holder").GetString());
        Assert.Equal(2, card.GetProperty("folder_id").GetInt32());
        Assert.Equal("31.12.2030", card.GetProperty("stop_date").GetString());

        // Balance trace: deposit 50 gives 50, and charge 29.5 gives 20.5. A charge of 31 fails
        // because it exceeds 20.5, and also 20.5 plus the pay limit of 10, so the test holds
        // whichever of the two the worker checks.
        Assert.Equal(50, Worker("{\"action\":\"deposit\",\"card_number\":\"555\",\"amount\":50}").GetProperty("balance").GetDecimal());
        Assert.Equal(20.5m, Worker("{\"action\":\"charge\",\"card_number\":\"555\",\"amount\":29.5}").GetProperty("balance").GetDecimal());
        var over = Worker("{\"action\":\"charge\",\"card_number\":\"555\",\"amount\":31}");
        Assert.False(over.GetProperty("ok").GetBoolean());
        Assert.Contains("insufficient funds", over.GetProperty("error").GetString());

        // While the card is blocked, a deposit is refused. After unblocking, a deposit of 1 turns
        // 20.5 into 21.5, which shows the refused charge and deposit left the balance alone.
        Assert.True(Worker("{\"action\":\"block\",\"card_number\":\"555\"}").GetProperty("ok").GetBoolean());
        Assert.Equal("card is locked", Worker("{\"action\":\"deposit\",\"card_number\":\"555\",\"amount\":1}").GetProperty("error").GetString());
        Assert.True(Worker("{\"action\":\"unblock\",\"card_number\":\"555\"}").GetProperty("ok").GetBoolean());
        Assert.Equal(21.5m, Worker("{\"action\":\"deposit\",\"card_number\":\"555\",\"amount\":1}").GetProperty("balance").GetDecimal());
        // set_discount names the card with "card", not "card_number".
        Assert.Equal(7, Worker("{\"action\":\"set_discount\",\"card\":\"555\",\"discount\":7}").GetProperty("discount_code").GetInt32());

        Assert.False(Worker("{\"action\":\"deposit\",\"card_number\":\"555\"}").GetProperty("ok").GetBoolean());
        Assert.Equal("card not found", Worker("{\"action\":\"get_card\",\"card_number\":\"999\"}").GetProperty("error").GetString());
        Assert.Equal("Unknown action: x", Worker("{\"action\":\"x\"}").GetProperty("error").GetString());

        // The worker writes its changes back to cardbase.json, so the discount is checked in the
        // file itself.
        var saved = svc.CardBase().GetProperty("cards").EnumerateArray().Single(c => c.GetProperty("card").GetString() == "555");
        Assert.Equal(7, saved.GetProperty("discount_code").GetInt32());
        // Three is the number of money operations that succeeded above: deposit 50, charge 29.5
        // and deposit 1.
        Assert.Equal(3, svc.CardBase().GetProperty("transactions").GetArrayLength());
    }

    [Fact]
    public void WorkerFillingItsErrorStreamIsReadToTheEnd()
    {
        using var svc = new Service();
        string worker = Path.Combine(svc.Dir, "CscSyncWorker.exe");
        // The worker becomes a script that writes 200000 bytes to stderr, then a JSON error on
        // stdout, and exits with code 3. That much stderr outgrows a typical pipe buffer, so the
        // script can only finish if the service keeps reading stderr while it runs.
        File.WriteAllText(worker, "#!/bin/bash\nhead -c 200000 /dev/zero | tr '\\0' e >&2\necho '{\"ok\":false,\"error\":\"busy\"}'\nexit 3\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{worker}\"").WaitForExit();
        svc.Start();
        // The service runs the worker at start without any request. The log line carries the exit
        // code followed by the stderr text.
        Assert.True(svc.LogHas("CscSyncWorker failed (code 3): eeee"));
        // Despite the nonzero exit, the panel returns the error from the worker's stdout JSON.
        Assert.Equal("busy", svc.PostJson("/api/test-worker", "{\"action\":\"status\"}").GetProperty("error").GetString());
    }

    [Fact]
    public void MissingWorkerIsReported()
    {
        using var svc = new Service();
        File.Delete(Path.Combine(svc.Dir, "CscSyncWorker.exe"));
        svc.Start();
        Assert.Equal("CscSyncWorker.exe not found", svc.PostJson("/api/test-worker", "{\"action\":\"status\"}").GetProperty("error").GetString());
    }

    [Fact]
    public void CardCommandsFromTheCloudRunThroughTheWorker()
    {
        using var cloud = new Cloud();
        using var svc = new Service(cloud.Settings());
        svc.WriteCardBase();
        // Commands are queued before the service runs, in this order. The deposit comes before the
        // lock, and the panel test shows a locked card refuses deposits.
        int create = cloud.Queue("CARD_CREATE", new { card_number = "777", holder = Holder, pay_limit = 5 });
        int deposit = cloud.Queue("CARD_DEPOSIT", new { card_number = "777", amount = 10 });
        int status = cloud.Queue("CARD_SET_STATUS", new { card_number = "777", is_locked = true, why_locked = "lost" });
        int get = cloud.Queue("CARD_GET", new { card_number = "777" });
        // Card 1001 comes from the sample base; charging 1000 forces an insufficient-funds
        // failure.
        int charge = cloud.Queue("CARD_CHARGE", new { card_number = "1001", amount = 1000 });
        // One --poll-once run handles all five queued commands.
        svc.Run("--poll-once");

        Assert.Equal("777", cloud.Result(create).GetProperty("result").GetProperty("card").GetString());
        Assert.Equal(10, cloud.Result(deposit).GetProperty("result").GetProperty("balance").GetDecimal());
        Assert.Equal("completed", cloud.Result(status).GetProperty("status").GetString());
        var card = cloud.Result(get);
        Assert.Equal("completed", card.GetProperty("status").GetString());
        Assert.Equal(Holder, card.GetProperty("result").GetProperty("holder").GetString());
        Assert.True(card.GetProperty("result").GetProperty("is_locked").GetBoolean());
        Assert.Equal("lost", card.GetProperty("result").GetProperty("why_locked").GetString());
        var failed = cloud.Result(charge);
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Contains("insufficient funds", failed.GetProperty("error").GetString());

        // The lock is persisted in the base file, not only reported.
        var saved = svc.CardBase().GetProperty("cards").EnumerateArray().Single(c => c.GetProperty("card").GetString() == "777");
        Assert.True(saved.GetProperty("is_locked").GetBoolean());
    }
}
