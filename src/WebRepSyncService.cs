/*
 * Polls a web command endpoint for pending commands, runs each one and posts a result back, and
 * also holds the process entry point. A timer callback keeps polls from overlapping.
 * CheckAndExecuteCommands fetches and parses the JSON command list, and ExecuteSingleCommand picks
 * a handler by command name (sync, config, card, SQL, ref server or update) and then calls
 * ReportCommandResult. Syncs and hot updates are queued on the thread pool, so a "queued" result
 * is reported before the work finishes, and HOT_UPDATE reports from its own worker instead. Main
 * picks version output, a one-shot diagnostic, an interactive console run or a Windows service
 * run.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace WebRepSyncService
{
    /// <summary>
    /// SET_LOG_LEVEL upper-cases its parameter and matches it against these member names, so
    /// renaming a member changes which remote values are accepted.
    /// </summary>
    public enum LogLevel { DEBUG, INFO, WARN, ERROR }

    public partial class SyncService : ServiceBase
    {
        /// <summary>
        /// Static, so one queue is shared by every SyncService instance in the process.
        /// </summary>
        private static readonly Queue<string> _recentLogs = new Queue<string>();
        private static readonly object _logLock = new object();

        /// <summary>
        /// The _isCheckingCommands flag makes a tick return at once while an earlier poll is still
        /// running. The finally block clears the flag even when the poll throws, so the next tick
        /// can poll again.
        /// </summary>
        private void CommandTimerCallback(object state)
        {
            if (_isCheckingCommands) return;
            _isCheckingCommands = true;
            try
            {
                CheckAndExecuteCommands();
            }
            catch (Exception ex)
            {
                Log(LogLevel.DEBUG, "CheckAndExecuteCommands poll error: " + ex.Message);
            }
            finally
            {
                _isCheckingCommands = false;
            }
        }

        /// <summary>
        /// Sends one GET with restaurant_id and agent_version and a 15-second timeout, and expects
        /// a JSON object whose "commands" array holds objects with id, command and params. Commands
        /// run one after another on the calling thread. ExecuteSingleCommand catches its own
        /// errors, so one bad command does not stop the rest. Network or parse failures are logged
        /// only at DEBUG and then dropped.
        /// </summary>
        private void CheckAndExecuteCommands()
        {
            try
            {
                string pollUrl = string.Format("{0}/pending?restaurant_id={1}&agent_version={2}", _webCommandUrl, _restaurantId, SERVICE_VERSION);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pollUrl);
                req.Method = "GET";
                req.Headers["X-API-Key"] = _webApiKey;
                req.Timeout = 15000;
                string response;
                using (HttpWebResponse webResp = (HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    response = reader.ReadToEnd();
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var obj = serializer.Deserialize<Dictionary<string, object>>(response);
                // A reply with no "commands" key, or with a null value, simply means there is
                // nothing to run.
                if (obj == null || !obj.ContainsKey("commands") || obj["commands"] == null) return;
                // The deserializer turns a JSON array into a list, so the as-cast only fails when
                // "commands" is not an array.
                var commands = obj["commands"] as System.Collections.IList;
                if (commands == null || commands.Count == 0) return;

                foreach (var cmd in commands)
                {
                    var cmdDict = cmd as Dictionary<string, object>;
                    if (cmdDict == null) continue;
                    string cmdId = cmdDict.ContainsKey("id") ? Convert.ToString(cmdDict["id"]) : "";
                    string commandName = cmdDict.ContainsKey("command") ? Convert.ToString(cmdDict["command"]) : "";
                    // "params" wins when both "params" and "parameters" are present.
                    var paramsObj = cmdDict.ContainsKey("params") ? cmdDict["params"] : (cmdDict.ContainsKey("parameters") ? cmdDict["parameters"] : null);
                    var paramsDict = paramsObj as Dictionary<string, object>;
                    // Parameters may arrive as a JSON-encoded string, which gets a second parse.
                    // If that parse fails, paramsDict stays null, and handlers treat null as
                    // having no parameters.
                    if (paramsDict == null && paramsObj is string && !string.IsNullOrEmpty((string)paramsObj))
                    {
                        try { paramsDict = serializer.Deserialize<Dictionary<string, object>>((string)paramsObj); } catch { }
                    }

                    Log(LogLevel.INFO, string.Format("Executing command #{0}: {1}", cmdId, commandName));
                    ExecuteSingleCommand(cmdId, commandName, paramsDict);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.DEBUG, "Poll commands exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts with success false, resultJson "{}" and error null, and each branch overwrites
        /// what applies. A branch that sees its required parameter missing (for example
        /// SET_LANGUAGE with no "language") leaves these defaults, so the command is reported as
        /// failed with a null error. Any exception becomes the error message. Every path reaches
        /// the single report at the end except the HOT_UPDATE hand-off.
        /// </summary>
        private void ExecuteSingleCommand(string cmdId, string commandName, Dictionary<string, object> parameters)
        {
            bool success = false;
            string resultJson = "{}";
            string error = null;

            try
            {
                // All three sync variants run the same DoSync(true). Success here only means the
                // work was queued.
                if (commandName == "FORCE_SYNC" || commandName == "FORCE_SYNC_FULL" || commandName == "FORCE_SYNC_DELTA")
                {
                    ThreadPool.QueueUserWorkItem(_ => { DoSync(true); });
                    success = true;
                    resultJson = "{\"ok\":true,\"status\":\"sync_queued\"}";
                }
                else if (commandName == "SET_LANGUAGE")
                {
                    if (parameters != null && parameters.ContainsKey("language"))
                    {
                        // The value is lower-cased before saving, so "LV" is stored and reported
                        // as "lv".
                        _language = Convert.ToString(parameters["language"]).ToLowerInvariant();
                        SaveConfig();
                        success = true;
                        resultJson = string.Format("{{\"ok\":true,\"language\":\"{0}\"}}", _language);
                        Log(LogLevel.INFO, "Language switched to: " + _language);
                    }
                }
                else if (commandName == "SET_LOG_LEVEL")
                {
                    if (parameters != null && parameters.ContainsKey("log_level"))
                    {
                        string newLevel = Convert.ToString(parameters["log_level"]).ToUpperInvariant();
                        // An unknown name makes Enum.Parse throw, and the outer catch reports the
                        // command as failed with the parse message. A value such as "warn" is
                        // upper-cased to WARN first and is accepted.
                        _logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), newLevel);
                        SaveConfig();
                        success = true;
                        resultJson = string.Format("{{\"ok\":true,\"log_level\":\"{0}\"}}", _logLevel.ToString());
                        Log(LogLevel.INFO, "LogLevel switched to: " + _logLevel);
                    }
                }
                else if (commandName == "CARD_CREATE" || commandName == "CARD_UPDATE" || commandName == "CARD_DEPOSIT" || commandName == "CARD_CHARGE" || commandName == "CARD_WITHDRAW" || commandName == "CARD_BLOCK" || commandName == "CARD_UNBLOCK" || commandName == "CARD_SET_DISCOUNT" || commandName == "CARD_SET_STATUS" || commandName == "CARD_GET")
                {
                    var serializer = new JavaScriptSerializer();
                    // CARD_CREATE and CARD_UPDATE both keep the default "upsert_card", and
                    // CARD_CHARGE and CARD_WITHDRAW both map to "withdraw".
                    string action = "upsert_card";
                    if (commandName == "CARD_DEPOSIT") action = "deposit";
                    else if (commandName == "CARD_CHARGE" || commandName == "CARD_WITHDRAW") action = "withdraw";
                    else if (commandName == "CARD_BLOCK") action = "block";
                    else if (commandName == "CARD_UNBLOCK") action = "unblock";
                    else if (commandName == "CARD_SET_DISCOUNT") action = "set_discount";
                    else if (commandName == "CARD_SET_STATUS") action = "set_status";
                    else if (commandName == "CARD_GET") action = "get_card";

                    // Copies the parameters before adding "action", so the caller's dictionary is
                    // not changed. An incoming "action" key is overwritten by the mapped one.
                    var reqDict = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>());
                    reqDict["action"] = action;
                    // The worker's raw reply becomes the result and is later placed unescaped into
                    // the report body.
                    resultJson = RunWorkerDirect(serializer.Serialize(reqDict));
                    var respDict = serializer.Deserialize<Dictionary<string, object>>(resultJson);
                    // Counts as success when the reply has a true "ok" or a true "success". For
                    // example, {"success":true} passes, while {"ok":false,"error":"x"} fails and
                    // sets error to "x".
                    success = (respDict != null && ((respDict.ContainsKey("ok") && Convert.ToBoolean(respDict["ok"])) || (respDict.ContainsKey("success") && Convert.ToBoolean(respDict["success"]))));
                    if (!success && respDict != null && respDict.ContainsKey("error")) error = Convert.ToString(respDict["error"]);
                }
                else if (commandName == "HOT_UPDATE")
                {
                    string updateUrl = parameters != null && parameters.ContainsKey("package_url") ? Convert.ToString(parameters["package_url"]) : null;
                    if (string.IsNullOrEmpty(updateUrl))
                    {
                        error = "Missing package_url parameter";
                    }
                    else
                    {
                        // Returns before the shared report, because PerformHotUpdate reports on
                        // its own, both before restarting and on failure.
                        ThreadPool.QueueUserWorkItem(_ => { PerformHotUpdate(cmdId, updateUrl); });
                        return;
                    }
                }
                else if (commandName == "SQL_TEST_CONNECTION")
                {
                    // TestSqlConnection returns a dictionary that follows the same ok/error
                    // convention as the worker replies. It is serialized whole as the result.
                    var result = TestSqlConnection();
                    var serializer = new JavaScriptSerializer();
                    resultJson = serializer.Serialize(result);
                    success = result.ContainsKey("ok") && Convert.ToBoolean(result["ok"]);
                    if (!success && result.ContainsKey("error"))
                        error = Convert.ToString(result["error"]);
                }
                else if (commandName == "SQL_SCAN_DATABASES")
                {
                    var result = ScanLocalDatabases();
                    var serializer = new JavaScriptSerializer();
                    resultJson = serializer.Serialize(result);
                    success = result.ContainsKey("ok") && Convert.ToBoolean(result["ok"]);
                    if (!success && result.ContainsKey("error"))
                        error = Convert.ToString(result["error"]);
                }
                else if (commandName == "SQL_FORCE_SYNC" || commandName == "SQL_SYNC")
                {
                    // Like FORCE_SYNC, success is reported once DoSqlSync is queued, not when it
                    // completes.
                    ThreadPool.QueueUserWorkItem(_ => { DoSqlSync(true); });
                    success = true;
                    resultJson = "{\"ok\":true,\"status\":\"sql_sync_queued\"}";
                }
                else if (commandName.StartsWith("RK7_REF_"))
                {
                    // Every RK7_REF_ command sends the same request, and the name suffix does not
                    // change it. With no rk7_xml_payload, a default GetRefData query for MenuItems
                    // is sent.
                    string xmlRaw = parameters != null && parameters.ContainsKey("rk7_xml_payload") ? Convert.ToString(parameters["rk7_xml_payload"]) : "<RK7Query><RK7CMD CMD=\"GetRefData\" RefName=\"MenuItems\" /></RK7Query>";
                    string rk7XmlResp = ExecuteLocalRk7RefXml(xmlRaw);
                    
                    var serializer = new JavaScriptSerializer();
                    resultJson = serializer.Serialize(new Dictionary<string, object> {
                        { "ok", true },
                        { "command", commandName },
                        { "agent_version", SERVICE_VERSION },
                        { "ref_server_url", _rk7RefServerUrl },
                        { "rk7_response_xml", rk7XmlResp }
                    });
                    // Success is set once the POST returns a body. HTTP or network errors are
                    // rethrown by ExecuteLocalRk7RefXml and end in the catch below.
                    success = true;
                }
                else
                {
                    error = "Unknown command: " + commandName;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                success = false;
            }

            // The single place where the outcome of every non-HOT_UPDATE command is sent back.
            ReportCommandResult(cmdId, success, resultJson, error);
        }

        /// <summary>
        /// POSTs the XML to _rk7RefServerUrl with Basic authentication built from _rk7RefUser and
        /// _rk7RefPassword and a 20-second timeout, and returns the response body as text. A null
        /// query sends an empty body. Errors are logged at WARN and rethrown, so the caller records
        /// the command as failed.
        /// </summary>
        private string ExecuteLocalRk7RefXml(string xmlQuery)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_rk7RefServerUrl);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                req.Timeout = 20000;
                var authBytes = Encoding.ASCII.GetBytes(_rk7RefUser + ":" + _rk7RefPassword);
                req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(authBytes);

                byte[] dataBytes = Encoding.UTF8.GetBytes(xmlQuery ?? "");
                req.ContentLength = dataBytes.Length;
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.WARN, "ExecuteLocalRk7RefXml local REFSRV error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// POSTs to {_webCommandUrl}/{cmdId}/result. The body is built by hand: resultJson is
        /// inserted raw, and only error is JSON-escaped. For example, a failed unknown command
        /// produces {"status":"failed","result":{},"error":"Unknown command: X"}. Failures are
        /// logged at ERROR and dropped, so a lost report is not retried here.
        /// </summary>
        private void ReportCommandResult(string cmdId, bool success, string resultJson, string error)
        {
            try
            {
                string reportUrl = string.Format("{0}/{1}/result", _webCommandUrl, cmdId);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(reportUrl);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Headers["X-API-Key"] = _webApiKey;

                // An empty resultJson falls back to "{}" and an empty error to the JSON literal
                // null, which keeps the body valid JSON.
                string postData = string.Format("{{\"status\":\"{0}\",\"result\":{1},\"error\":{2}}}",
                    success ? "completed" : "failed",
                    string.IsNullOrEmpty(resultJson) ? "{}" : resultJson,
                    string.IsNullOrEmpty(error) ? "null" : new JavaScriptSerializer().Serialize(error));

                byte[] dataBytes = Encoding.UTF8.GetBytes(postData);
                req.ContentLength = dataBytes.Length;
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }

                // GetResponse actually completes the request, and a non-success status throws into
                // the catch. Disposing the response releases the connection.
                using (req.GetResponse()) { }
                Log(LogLevel.INFO, string.Format("Command #{0} result reported: status={1}", cmdId, success ? "completed" : "failed"));
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, string.Format("Failed to report result for command #{0}: {1}", cmdId, ex.Message));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It downloads the package into a new temp folder named from
        /// a GUID, extracts it there, reports success, and then writes and launches a batch file
        /// that stops the service, copies the folder over _appDir, starts the service and deletes
        /// the folder.
        /// </summary>
        private void PerformHotUpdate(string cmdId, string packageUrl)
        {
            Log(LogLevel.INFO, "Starting hot update from: " + packageUrl);
            string tempDir = Path.Combine(Path.GetTempPath(), "WebRepUpdate_" + Guid.NewGuid().ToString("N"));
            string zipPath = Path.Combine(tempDir, "update.zip");
            string batchPath = Path.Combine(tempDir, "apply_update.bat");

            try
            {
                // The folder name comes from a fresh GUID, so extraction goes into an empty
                // directory each time.
                Directory.CreateDirectory(tempDir);
                using (var web = new WebClient())
                {
                    web.DownloadFile(packageUrl, zipPath);
                }

                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempDir);
                
                // Report to server before restarting
                ReportCommandResult(cmdId, true, "{\"status\":\"applying_update\"}", null);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("timeout /t 3 /nobreak > NUL");
                sb.AppendLine(string.Format("net stop {0}", ServiceName));
                sb.AppendLine("timeout /t 2 /nobreak > NUL");
                // Copy files overriding existing
                sb.AppendLine(string.Format("xcopy /Y /E \"{0}\\*.*\" \"{1}\\\"", tempDir, _appDir));
                sb.AppendLine(string.Format("net start {0}", ServiceName));
                sb.AppendLine(string.Format("rd /s /q \"{0}\"", tempDir));
                
                File.WriteAllText(batchPath, sb.ToString(), Encoding.ASCII);
                
                // The batch runs as its own cmd process, which lets it stop this service and start
                // it again while it keeps running.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batchPath + "\"",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
                // Service will stop here.
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, "Hot update failed: " + ex.Message);
                ReportCommandResult(cmdId, false, "{}", ex.Message);
            }
        }

        /// <summary>
        /// Plain holder that groups an endpoint's name, URL, HTTP method and UseAuth flag.
        /// </summary>
        private sealed class WebEndpointTarget
        {
            public string Name, Url, Method; public bool UseAuth;
            public WebEndpointTarget(string name, string url, string method, bool useAuth)
            {
                Name = name; Url = url; Method = method; UseAuth = useAuth;
            }
        }

        /// <summary>
        /// Only args[0] is checked, case-insensitively. --version or -v prints SERVICE_VERSION.
        /// --test-sql and --test-web load the configuration, print one diagnostic result as JSON
        /// and exit without starting the service.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                if (args[0].ToLower() == "--version" || args[0].ToLower() == "-v")
                {
                    Console.WriteLine(SERVICE_VERSION);
                    return;
                }
            }

            if (args.Length > 0 && args[0].ToLower() == "--test-sql")
            {
                SyncService svc = new SyncService();
                svc.LoadConfig();
                var result = svc.TestSqlConnection();
                var serializer = new JavaScriptSerializer();
                Console.WriteLine(serializer.Serialize(result));
                return;
            }

            if (args.Length > 0 && args[0].ToLower() == "--test-web")
            {
                SyncService svc = new SyncService();
                svc.LoadConfig();
                var result = svc.TestWebEndpoints();
                var serializer = new JavaScriptSerializer();
                Console.WriteLine(serializer.Serialize(result));
                return;
            }

            // Runs one poll cycle on the main thread and then exits. Work that a command queued on
            // the thread pool runs on background threads, so it can be cut short when Main
            // returns.
            if (args.Length > 0 && args[0].ToLower() == "--poll-once")
            {
                SyncService svc = new SyncService();
                svc.LoadConfig();
                svc.CheckAndExecuteCommands();
                Console.WriteLine("{\"ok\":true,\"polled\":true,\"version\":\"" + SERVICE_VERSION + "\"}");
                return;
            }

            // Environment.UserInteractive is true when the program is started from a user session,
            // so a manual launch runs this console mode even without --console. Under the service
            // control manager it is false, and the else branch hands control to ServiceBase.Run.
            if ((args.Length > 0 && args[0].ToLower() == "--console") || Environment.UserInteractive)
            {
                // UTF-8 output lets the non-ASCII banner text print correctly.
                Console.OutputEncoding = Encoding.UTF8;
                SyncService svc = new SyncService();
                svc.OnStart(args);
                Console.WriteLine("======================================================================");
                Console.WriteLine("  WebRepSyncService (" + SERVICE_VERSION + ") — INTERAKTĪVAIS TESTA REŽĪMS");
                Console.WriteLine("  Lokālais diagnostikas panelis: http://127.0.0.1:8999/");
                Console.WriteLine("  HORECA OS savienojums:        http://127.0.0.1:8000/");
                Console.WriteLine("======================================================================");
                Console.WriteLine("Nospiediet ENTER, lai apturētu servisu...");
                Console.ReadLine();
                // OnStop runs after Enter is pressed, the same stop path the service uses, so
                // timers and resources started by OnStart are released.
                svc.OnStop();
            }
            else
            {
                ServiceBase.Run(new SyncService());
            }
        }
    }
}
