/*
 * Runs HOT_UPDATE against a service that polls every second. A package URL that does not exist
 * must be reported as failed, with the file name in the error. A real zip must be reported as
 * completed and then extracted into the service folder.
 */
using System.IO.Compression;

namespace WebRepSyncService.Tests;

/// <summary>HOT_UPDATE: download, extract, report, apply through stubs/cmd.exe.</summary>
public class HotUpdateTests
{
    [Fact]
    public void HotUpdateAppliesThePackageOrReportsTheDownloadError()
    {
        using var cloud = new Cloud();
        var settings = cloud.Settings();
        settings["command_interval_seconds"] = 1;
        using var svc = new Service(settings);
        // The package lives in the cloud's folder and holds a top-level marker plus a nested file,
        // so extraction must recreate subfolders.
        string package = Path.Combine(cloud.Dir, "update.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("update_marker.txt").Open())) w.Write("v2");
            using (var w = new StreamWriter(zip.CreateEntry("plugins/extra.txt").Open())) w.Write("extra");
        }
        svc.Start();

        int bad = cloud.Queue("HOT_UPDATE", new { package_url = "file://" + Path.Combine(cloud.Dir, "missing.zip") });
        var failed = cloud.Result(bad);
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Contains("missing.zip", failed.GetProperty("error").GetString());

        int good = cloud.Queue("HOT_UPDATE", new { package_url = "file://" + package });
        var applying = cloud.Result(good);
        // The result is reported before the package is applied, hence the wait for the extracted
        // file.
        Assert.Equal("completed", applying.GetProperty("status").GetString());
        Assert.Equal("applying_update", applying.GetProperty("result").GetProperty("status").GetString());
        Assert.True(Build.WaitFor(() => File.Exists(Path.Combine(svc.Dir, "plugins", "extra.txt"))));
        Assert.Equal("v2", svc.ReadFile("update_marker.txt"));
    }
}
