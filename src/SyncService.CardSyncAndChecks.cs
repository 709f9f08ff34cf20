/*
 * Runs the card synchronisation cycle and the service's diagnostic checks. A timer callback or a
 * manual caller enters DoSync, which uses _syncLock and _isSyncing to stop overlapping runs.
 * DoSync then starts the CscSyncWorker executable from _appDir with the CardServ credentials, and
 * after a zero exit code calls SendPayloadToWeb to post the JSON files found by FindDataFile.
 * GetSqlConnectionString builds the SQL Server connection that TestSqlConnection and
 * ScanLocalDatabases use. TestWebEndpoints probes URLs derived from _webSyncUrl and
 * _webCommandUrl, and like the SQL checks it returns its findings as a dictionary report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;
using System.Net;
using System.Web.Script.Serialization;
using System.Data.SqlClient;

namespace WebRepSyncService
{
    public partial class SyncService : ServiceBase
    {
        /// <summary>
        /// Timer entry point; passing false makes DoSync log this run as periodic rather than
        /// manual.
        /// </summary>
        private void SyncTimerCallback(object state)
        {
            DoSync(false);
        }

        /// <summary>
        /// Runs one card sync: the worker process, then the upload. Exceptions raised inside the
        /// try block are logged rather than thrown, so timer callers get no exception from the run
        /// itself.
        /// </summary>
        public void DoSync(bool isManual)
        {
            // The flag is checked and set under a lock, so two callers that arrive at the same
            // moment cannot both get past this check.
            lock (_syncLock)
            {
                if (_isSyncing)
                {
                    Log(LogLevel.WARN, _language == "lv" ? "Sinhronizācija jau aktīva, izlaižam." : "Sync already running, skipping.");
                    return;
                }

                // Set while the lock is still held. The finally block clears it, and that block
                // also runs on each early return below, so a missing worker or a failed exit code
                // does not leave the flag set.
                _isSyncing = true;
            }
            try
            {
                Log(LogLevel.INFO, _language == "lv" ? 
                    string.Format("Sākam {0} sinhronizāciju ar CardServ ({1}:{2})...", (isManual ? "manuālo" : "periodisko"), _cardServHost, _cardServPort) :
                    string.Format("Starting {0} sync with CardServ ({1}:{2})...", (isManual ? "manual" : "periodic"), _cardServHost, _cardServPort));

                // The worker must sit in _appDir; without it the run ends here and nothing is
                // uploaded.
                string workerExe = Path.Combine(_appDir, "CscSyncWorker.exe");
                if (!File.Exists(workerExe))
                {
                    Log(LogLevel.ERROR, "CscSyncWorker.exe not found in: " + _appDir);
                    return;
                }

                // Host, user and password go through QuoteArg so spaces, quotes and trailing
                // backslashes survive Windows argument splitting. The port is an integer and needs
                // no quoting. --out sends the worker's output to _appDir, the first folder
                // FindDataFile searches.
                string args = string.Format("--server {0} --port {1} --user {2} --pwd {3} --out \"{4}\"",
                    QuoteArg(_cardServHost), _cardServPort, QuoteArg(_cardServUser), QuoteArg(_cardServPassword), _appDir);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = workerExe;
                psi.Arguments = args;
                // UseShellExecute must be false, or the stream redirection set below is not
                // allowed.
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = _appDir;

                // Times only the worker process; the upload that follows is not part of the logged
                // duration.
                Stopwatch sw = Stopwatch.StartNew();
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read in the background, so a full pipe buffer cannot stall
                    // the worker. If this 120 s wait returns false, reading ExitCode throws, and the
                    // outer catch logs that as a DoSync error.
                    var stdoutRead = p.StandardOutput.ReadToEndAsync();
                    var stderrRead = p.StandardError.ReadToEndAsync();
                    p.WaitForExit(120000);
                    sw.Stop();

                    // A non-zero exit code sends no payload for this run, and the worker's stderr
                    // text goes into the log.
                    if (p.ExitCode != 0)
                    {
                        // Result waits for the background stderr read to finish, which happens
                        // once the process closes that stream.
                        Log(LogLevel.ERROR, string.Format("CscSyncWorker failed (code {0}): {1}", p.ExitCode, stderrRead.Result));
                        return;
                    }
                    Log(LogLevel.INFO, string.Format("CscSyncWorker finished in {0:F1}s: {1}", sw.Elapsed.TotalSeconds, stdoutRead.Result.Trim()));
                }

                // Nosūta iegūtos JSON failus uz Mākoņa Serveri
                SendPayloadToWeb();
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, "DoSync error: " + ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping rules. Backslashes
        /// directly before a quote are doubled and the quote gets its own backslash, and a trailing
        /// run of backslashes is doubled so it cannot escape the closing quote. Null becomes "".
        /// Example: pa"ss\ first becomes pa\"ss\, then pa\"ss\\, and is returned as "pa\"ss\\".
        /// </summary>
        private static string QuoteArg(string value)
        {
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Searches _appDir, then _appDir\data, then _appDir\data\csv, and returns the first match.
        /// If the file exists in none of them, it still returns the root path, so callers must
        /// check File.Exists themselves, as SendPayloadToWeb does.
        /// </summary>
        private string FindDataFile(string fileName)
        {
            string rootPath = Path.Combine(_appDir, fileName);
            if (File.Exists(rootPath)) return rootPath;

            string dataPath = Path.Combine(_appDir, "data", fileName);
            if (File.Exists(dataPath)) return dataPath;

            string csvPath = Path.Combine(_appDir, "data", "csv", fileName);
            if (File.Exists(csvPath)) return csvPath;

            return rootPath;
        }

        /// <summary>
        /// Posts one full-sync JSON document to _webSyncUrl. Errors here are logged and swallowed,
        /// including an HTTP error status (which GetResponse raises as a WebException) and
        /// timeouts, so DoSync continues to its finally block normally.
        /// </summary>
        private void SendPayloadToWeb()
        {
            try
            {
                string foldersPath = FindDataFile("folders.json");
                string summaryPath = FindDataFile("last_summary.json");
                string cardsPath = FindDataFile("cards.json");
                string transactionsPath = FindDataFile("transactions.json");

                // Folders and summary are required; cards and transactions are optional and
                // default to an empty JSON array.
                if (!File.Exists(foldersPath) || !File.Exists(summaryPath))
                {
                    Log(LogLevel.WARN, "folders.json or last_summary.json missing, cannot send payload to web.");
                    return;
                }

                string folders = File.ReadAllText(foldersPath, Encoding.UTF8);
                string summary = File.ReadAllText(summaryPath, Encoding.UTF8);
                string cards = "[]";
                if (File.Exists(cardsPath))
                {
                    cards = File.ReadAllText(cardsPath, Encoding.UTF8);
                }
                string transactions = "[]";
                if (File.Exists(transactionsPath))
                {
                    transactions = File.ReadAllText(transactionsPath, Encoding.UTF8);
                }

                // Sizes are character counts divided by 1048576, so 3,145,728 characters log as
                // 3.00 MB; multi-byte UTF-8 text takes more bytes on the wire.
                Log(LogLevel.INFO, string.Format("Sending payload to {0} (Cards size: {1:F2} MB, Trans size: {2:F2} MB)...", 
                    _webSyncUrl, cards.Length / 1048576.0, transactions.Length / 1048576.0));

                // The file contents are inserted as raw JSON values without parsing, so each file
                // must already hold valid JSON for the body to parse. Doubled braces are the
                // string.Format escape for literal braces, and _restaurantId is placed between
                // quotes exactly as it is.
                string jsonPayload = string.Format("{{\"restaurant_id\":\"{0}\",\"sync_mode\":\"full\",\"folders\":{1},\"cards\":{2},\"transactions\":{3},\"summary\":{4}}}",
                    _restaurantId, folders, cards, transactions, summary);

                byte[] postBytes = Encoding.UTF8.GetBytes(jsonPayload);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_webSyncUrl);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Headers["X-API-Key"] = _webApiKey;
                // ContentLength must be the UTF-8 byte count, not the string length, which is why
                // the payload is encoded first.
                request.ContentLength = postBytes.Length;
                request.Timeout = 120000;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string responseText = reader.ReadToEnd();
                    Log(LogLevel.INFO, _language == "lv" ? "Web servera atbilde: " + responseText : "Web server response: " + responseText);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, "SendPayloadToWeb error: " + ex.Message);
            }
        }

        /// <summary>
        /// Timer entry point for the SQL sync, passing false for isManual.
        /// </summary>
        private void SqlSyncTimerCallback(object state)
        {
            DoSqlSync(false);
        }

        /// <summary>
        /// The auth types windows, trusted and sspi, compared ignoring case, select Windows
        /// authentication. Any other value, including null or empty, logs in with _sqlUser and
        /// _sqlPassword. The connect timeout is 15 seconds.
        /// </summary>
        private string GetSqlConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = _sqlServer;
            builder.InitialCatalog = _sqlDatabase;
            builder.ConnectTimeout = 15;

            if (string.Equals(_sqlAuthType, "windows", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_sqlAuthType, "trusted", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_sqlAuthType, "sspi", StringComparison.OrdinalIgnoreCase))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = _sqlUser;
                builder.Password = _sqlPassword;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Probes six endpoints in turn with GET and returns one result per endpoint (name, url,
        /// method, status_code, status_text, latency_ms, ok, details) plus totals. The overall ok
        /// is true when at least one endpoint counts as successful.
        /// </summary>
        public Dictionary<string, object> TestWebEndpoints()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<Dictionary<string, object>> endpointResults = new List<Dictionary<string, object>>();

            string webBase = "";
            try
            {
                Uri u = new Uri(_webSyncUrl);
                webBase = u.Scheme + "://" + u.Authority;
            }
            catch
            {
                webBase = "https://192.168.1.48:7777"; // Noklusējums
            }

            string syncCardsUrl = _webSyncUrl;
            string rkSyncUrl = _webSyncUrl.Contains("/loyalty/sync-cards")
                ? _webSyncUrl.Replace("/loyalty/sync-cards", "/rk7-sync/push-data")
                : _webSyncUrl.TrimEnd('/') + "/rk7-sync/push-data";

            string statusPingUrl = webBase + "/api/loyalty/ping";
            // Uses _webCommandUrl rather than the derived base, adding the restaurant id and
            // SERVICE_VERSION as query values.
            string commandPollingUrl = string.Format("{0}/pending?restaurant_id={1}&agent_version={2}", _webCommandUrl, _restaurantId, SERVICE_VERSION);
            string healthUrl = webBase + "/health";
            string rootUrl = webBase + "/";

            // The last argument decides whether the X-API-Key header is sent; the health and root
            // probes go without it. All probes use GET, so POST-only routes answering 405 still
            // count as reachable in the error branch.
            var endpointTargets = new List<WebEndpointTarget>
            {
                new WebEndpointTarget("Mākoņa Servera Dzīvīgums (Ping)", statusPingUrl, "GET", true),
                new WebEndpointTarget("Servera Veselība (Healthcheck)", healthUrl, "GET", false),
                new WebEndpointTarget("Komandu Polling Rinda (Pending)", commandPollingUrl, "GET", true),
                new WebEndpointTarget("Karšu Sinhronizācijas Webhook", syncCardsUrl, "GET", true),
                new WebEndpointTarget("r_keeper 7 MS SQL Push API", rkSyncUrl, "GET", true),
                new WebEndpointTarget("Mākoņa Tīmekļa Portāls (Root)", rootUrl, "GET", false)
            };

            int successfulTests = 0;
            foreach (var ep in endpointTargets)
            {
                Dictionary<string, object> epRes = new Dictionary<string, object>();
                epRes["name"] = ep.Name;
                epRes["url"] = ep.Url;
                epRes["method"] = ep.Method;

                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ep.Url);
                    req.Method = ep.Method;
                    req.Timeout = 8000;
                    req.UserAgent = "WebRepSync/" + SERVICE_VERSION;
                    // With KeepAlive off, each probe opens a new connection, so latency_ms
                    // includes connection setup.
                    req.KeepAlive = false;

                    if (ep.UseAuth && !string.IsNullOrEmpty(_webApiKey))
                    {
                        req.Headers["X-API-Key"] = _webApiKey;
                    }

                    // GetResponse returns normally only for statuses it treats as success; 4xx and
                    // 5xx replies arrive as a WebException in the handler below.
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    {
                        sw.Stop();
                        int statusCode = (int)res.StatusCode;
                        string statusDesc = res.StatusDescription;

                        string respBody = "";
                        using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                        {
                            string txt = sr.ReadToEnd();
                            if (!string.IsNullOrEmpty(txt))
                            {
                                // Bodies are cut to 220 characters plus an ellipsis, so a
                                // 1,000-character page is stored as 223 characters.
                                respBody = txt.Length > 220 ? txt.Substring(0, 220) + "..." : txt;
                            }
                        }

                        epRes["status_code"] = statusCode;
                        epRes["status_text"] = statusDesc;
                        epRes["latency_ms"] = (int)sw.ElapsedMilliseconds;
                        // On this path, any status from 200 to 399 counts as success.
                        epRes["ok"] = (statusCode >= 200 && statusCode < 400);
                        epRes["details"] = respBody;
                        if ((bool)epRes["ok"]) successfulTests++;
                    }
                }
                catch (WebException wex)
                {
                    sw.Stop();
                    // Response is null when no HTTP reply arrived, such as a DNS, connection or
                    // timeout failure; those cases take the else branch with status 0.
                    HttpWebResponse errorRes = wex.Response as HttpWebResponse;
                    if (errorRes != null)
                    {
                        int statusCode = (int)errorRes.StatusCode;
                        string errDetail = "";
                        // Reading the error body is optional; if it fails, details falls back to
                        // wex.Message.
                        try
                        {
                            using (StreamReader sr = new StreamReader(errorRes.GetResponseStream(), Encoding.UTF8))
                            {
                                string txt = sr.ReadToEnd();
                                if (!string.IsNullOrEmpty(txt))
                                {
                                    errDetail = txt.Length > 220 ? txt.Substring(0, 220) + "..." : txt;
                                }
                            }
                        }
                        catch { }

                        epRes["status_code"] = statusCode;
                        epRes["status_text"] = errorRes.StatusDescription;
                        epRes["latency_ms"] = (int)sw.ElapsedMilliseconds;
                        
                        // HTTP 401 un 405 ir ļoti labas zīmes, kas pierāda, ka servera trases un drošības aizsardzība (middleware) ir aktīva!
                        bool isSecureOk = (statusCode == 200 || statusCode == 301 || statusCode == 302 || statusCode == 401 || statusCode == 405);
                        // Only this fixed set of codes counts as success, so 403, 404 or 500 mark
                        // the endpoint as failed.
                        epRes["ok"] = isSecureOk;
                        epRes["details"] = string.IsNullOrEmpty(errDetail) ? wex.Message : errDetail;
                        if (isSecureOk) successfulTests++;
                    }
                    else
                    {
                        epRes["status_code"] = 0;
                        epRes["status_text"] = "Nav savienojuma";
                        epRes["latency_ms"] = (int)sw.ElapsedMilliseconds;
                        epRes["ok"] = false;
                        epRes["details"] = wex.Message;
                    }
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    epRes["status_code"] = 0;
                    epRes["status_text"] = "Kļūda";
                    epRes["latency_ms"] = (int)sw.ElapsedMilliseconds;
                    epRes["ok"] = false;
                    epRes["details"] = ex.Message;
                }

                endpointResults.Add(epRes);
            }

            // True as soon as one of the six probes succeeded, even if the others failed.
            result["ok"] = (successfulTests > 0);
            result["base_url"] = webBase;
            result["restaurant_id"] = _restaurantId;
            result["total_tested"] = endpointTargets.Count;
            result["success_count"] = successfulTests;
            // Uses local time, not UTC, in a fixed format.
            result["tested_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            result["endpoints"] = endpointResults;

            return result;
        }

        /// <summary>
        /// Opens a connection from GetSqlConnectionString and reads the server version and the
        /// current database name. On any failure, such as a login error or the connect timeout, ok
        /// is false and error holds the message.
        /// </summary>
        public Dictionary<string, object> TestSqlConnection()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            try
            {
                using (SqlConnection conn = new SqlConnection(GetSqlConnectionString()))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT @@VERSION AS version, DB_NAME() AS db_name", conn))
                    {
                        // This 10-second limit covers the query only; the connect timeout is set
                        // separately in the connection string.
                        cmd.CommandTimeout = 10;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                result["ok"] = true;
                                result["version"] = reader["version"].ToString();
                                result["database"] = reader["db_name"].ToString();
                                result["server"] = _sqlServer;
                                result["auth_type"] = _sqlAuthType;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result["ok"] = false;
                result["error"] = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Lists the databases on the configured server. It keeps the credentials but forces the
        /// catalog to master, so the scan does not depend on _sqlDatabase existing.
        /// </summary>
        public Dictionary<string, object> ScanLocalDatabases()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<string> dbs = new List<string>();
            try
            {
                // Savienojums master datu bāzē, lai redzētu pieejamos datu bāzu sarakstu
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(GetSqlConnectionString());
                builder.InitialCatalog = "master";

                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                    // Returns only ONLINE databases, excludes the four system databases, and sorts
                    // by name.
                    using (SqlCommand cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state_desc = 'ONLINE' AND name NOT IN ('master','tempdb','model','msdb') ORDER BY name", conn))
                    {
                        cmd.CommandTimeout = 10;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                dbs.Add(reader["name"].ToString());
                            }
                        }
                    }
                }
                result["ok"] = true;
                result["databases"] = dbs;
            }
            catch (Exception ex)
            {
                result["ok"] = false;
                result["error"] = ex.Message;
                // On error the list holds whatever names were read before the failure, which may
                // be none.
                result["databases"] = dbs;
            }
            return result;
        }
    }
}
