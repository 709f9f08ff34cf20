/*
 * Runs as a Windows service that drives three periodic jobs on thread-pool timers (a sync pass, a
 * command poll and an optional SQL sync), reads its settings from a JSON file beside the
 * executable, and hosts a small HTTP panel on the loopback address. OnStart creates the log
 * folder, loads config, writes shortcut files, starts the listener thread and then the timers;
 * OnStop stops the listener and disposes the timers. The listener thread hands each request to the
 * thread pool, where ProcessWebRequest routes by path to JSON handlers, some of which change
 * fields in memory and persist them through SaveConfig. Log filters by level, keeps a bounded
 * in-memory tail served by /api/logs, and appends to a daily file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;

namespace WebRepSyncService
{
    public partial class SyncService : ServiceBase
    {
        /// <summary>
        /// Reported in the start and stop log lines and the status JSON, and written into the saved
        /// config under "version", which LoadConfig never reads back.
        /// </summary>
        public const string SERVICE_VERSION = "v1.237.0";

        // Timers
        private Timer _timer;
        /// <summary>
        /// Fires CommandTimerCallback every _commandIntervalSeconds, with the first call 10 seconds
        /// after start.
        /// </summary>
        private Timer _commandTimer;
        /// <summary>
        /// Created in OnStart only when SQL is enabled, or later by the /api/sql/config handler, so
        /// it can stay null for the whole run.
        /// </summary>
        private Timer _sqlTimer;
        /// <summary>
        /// ServeStatusJson reports this flag to the panel as "is_syncing".
        /// </summary>
        private bool _isSyncing = false;
        private bool _isCheckingCommands = false;
        private bool _isSqlSyncing = false;
        private readonly object _syncLock = new object();

        // Configurable properties
        private string _rk7RefServerUrl = "https://127.0.0.1:8443/rk7api/v0/xmlinterface.xml";
        /// <summary>
        /// Credentials paired with _rk7RefServerUrl; the rk7_ref_user and rk7_ref_password config
        /// keys override them.
        /// </summary>
        private string _rk7RefUser = "HTTP_USER";
        private string _rk7RefPassword = "1";

        // Local SQL Configuration
        private bool _sqlEnabled = true;
        /// <summary>
        /// "(local)" names the default SQL Server instance on this machine; the sql_server key
        /// overrides it.
        /// </summary>
        private string _sqlServer = "(local)";
        private string _sqlDatabase = "Rk7_jurmala_new";
        private string _sqlAuthType = "sql";
        private string _sqlUser = "sa";
        private string _sqlPassword = "YOUR_SQL_PASSWORD";
        /// <summary>
        /// Used as both the first delay and the period of _sqlTimer whenever it is scheduled from
        /// the panel, so a value of 5 means a run every 5 minutes.
        /// </summary>
        private int _sqlSyncIntervalMinutes = 5;
        private string _sqlSyncMode = "incremental";
        /// <summary>
        /// Stays DateTime.MinValue until set outside the shown code; the status JSON shows "-" in
        /// that case instead of a timestamp.
        /// </summary>
        private DateTime _lastSqlSyncTime = DateTime.MinValue;

        /// <summary>
        /// Sent as the restaurant identity and logged at start; overridden by the restaurant_id
        /// key.
        /// </summary>
        private string _restaurantId = "REST_1";
        /// <summary>
        /// Also the base from which _webCommandUrl and the SQL push URL are derived when they are
        /// not set on their own.
        /// </summary>
        private string _webSyncUrl = "http://127.0.0.1:8000/api/loyalty/sync-cards";
        private string _webCommandUrl = "http://127.0.0.1:8000/api/loyalty/service-commands";
        private string _webApiKey = "YOUR_WEB_API_KEY";

        /// <summary>
        /// Card server endpoint; LoadConfig accepts cardserv_host/cardserv_port and, when those are
        /// absent, the older server_host/server_port keys.
        /// </summary>
        private string _cardServHost = "192.168.1.15";
        private int _cardServPort = 3052;
        private string _cardServUser = "Operator";
        private string _cardServPassword = "1";

        /// <summary>
        /// Period of the main sync timer in minutes; the first run comes 5 seconds after start
        /// whatever this value is.
        /// </summary>
        private int _syncIntervalMinutes = 15;
        private int _commandIntervalSeconds = 10;
        /// <summary>
        /// One port shared by the listener prefixes, the shortcut files and the allowed panel
        /// origin, so changing it moves all three together.
        /// </summary>
        private int _localWebPort = 8999;

        /// <summary>
        /// Any value equal to "lv" selects the first text of every two-language log message; every
        /// other value gets the English one.
        /// </summary>
        private string _language = "lv";
        /// <summary>
        /// Threshold used by Log; messages with a lower enum value are dropped.
        /// </summary>
        private LogLevel _logLevel = LogLevel.INFO;

        // Local Web Server
        private HttpListener _httpListener;
        /// <summary>
        /// Runs ListenLoop; _listenerRunning is the flag that loop and StopLocalWebServer use to
        /// agree on shutdown.
        /// </summary>
        private Thread _listenerThread;
        private bool _listenerRunning = false;

        // Directories
        private string _appDir;
        private string _logDir;
        private string _configFile;

        /// <summary>
        /// Sets the service identity first, then the process-wide TLS settings, then the folder
        /// paths; OnStart depends on _logDir and _configFile being set here.
        /// </summary>
        public SyncService()
        {
            ServiceName = "WebRepSyncService";
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
            ConfigureSecurityProtocols();

            _appDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            _logDir = Path.Combine(_appDir, "logs");
            _configFile = Path.Combine(_appDir, "sync_config.json");
        }

        /// <summary>
        /// Changes ServicePointManager globals, so every HttpWebRequest in the process is affected;
        /// the empty catch keeps a failure here from stopping the service being constructed.
        /// </summary>
        private void ConfigureSecurityProtocols()
        {
            try
            {
                // Allows TLS 1.0, 1.1 and 1.2 for outgoing requests. In the callback below, a
                // sender that is not an HttpWebRequest turns into null through `as`, the `?.` then
                // yields null, and only a certificate with no policy errors is accepted.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;
                // Certificates are checked; only a server on this machine (RK7's XML interface, often self-signed) is taken as it is.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.IsLoopback == true;
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the log folder must exist before Log can append, and LoadConfig must run
        /// before anything that reads the port, language or intervals. Any exception is logged and
        /// swallowed, so Windows still sees the service as started even if a later step, such as
        /// the timers, never ran.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                if (!Directory.Exists(_logDir))
                {
                    Directory.CreateDirectory(_logDir);
                }

                LoadConfig();
                // Runs after LoadConfig because the shortcut files embed _localWebPort.
                EnsureDesktopShortcuts();

                string versionStr = _language == "lv" ? $"=== WebRep Sync Service palaists ({SERVICE_VERSION}) ===" : $"=== WebRep Sync Service started ({SERVICE_VERSION}) ===";
                Log(LogLevel.INFO, versionStr);
                Log(LogLevel.INFO, _language == "lv" ? $"Konfigurācija ielādēta: Restorāns={_restaurantId}, CardServ={_cardServHost}:{_cardServPort}, Valoda={_language}, LogLevel={_logLevel}" : $"Config loaded: Restaurant={_restaurantId}, CardServ={_cardServHost}:{_cardServPort}, Language={_language}, LogLevel={_logLevel}");

                // Start Local Web Server
                StartLocalWebServer();

                // Start timers
                _timer = new Timer(SyncTimerCallback, null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(_syncIntervalMinutes));
                // The first calls are staggered at 5, 10 and 15 seconds. With the default
                // 15-minute sync interval, sync runs at 0:05, 15:05, 30:05 and so on after start.
                _commandTimer = new Timer(CommandTimerCallback, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(_commandIntervalSeconds));

                // Read after LoadConfig, so "sql_enabled": false in the file leaves _sqlTimer null
                // until the panel saves SQL settings.
                if (_sqlEnabled)
                {
                    _sqlTimer = new Timer(SqlSyncTimerCallback, null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(_sqlSyncIntervalMinutes));
                    Log(LogLevel.INFO, _language == "lv" ? $"Lokālais SQL dzinējs aktīvs: Serveris={_sqlServer}, DB={_sqlDatabase}, Intervāls={_sqlSyncIntervalMinutes} min, Autentifikācija={_sqlAuthType}" : $"Local SQL engine active: Server={_sqlServer}, DB={_sqlDatabase}, Interval={_sqlSyncIntervalMinutes} min, Auth={_sqlAuthType}");
                }

                Log(LogLevel.INFO, _language == "lv" ? $"Pakalpojums sekmīgi startēts. Sinhronizācijas intervāls: {_syncIntervalMinutes} min, Komandu aptauja: {_commandIntervalSeconds} s, Lokālais Web: http://127.0.0.1:{_localWebPort}/" : $"Service successfully started. Sync interval: {_syncIntervalMinutes} min, Command poll: {_commandIntervalSeconds} s, Local Web: http://127.0.0.1:{_localWebPort}/");
            }
            catch (Exception ex)
            {
                // The stack trace is kept here because this catch is the only record of a failed
                // start.
                Log(LogLevel.ERROR, $"OnStart error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Stops the panel listener first, then disposes each timer that was created. Timer.Dispose
        /// without a wait handle returns at once, so a callback already running can keep going
        /// after this returns.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                StopLocalWebServer();
                if (_timer != null) _timer.Dispose();
                if (_commandTimer != null) _commandTimer.Dispose();
                if (_sqlTimer != null) _sqlTimer.Dispose();
                string stopStr = _language == "lv" ? $"=== WebRep Sync Service apturēts ({SERVICE_VERSION}) ===" : $"=== WebRep Sync Service stopped ({SERVICE_VERSION}) ===";
                Log(LogLevel.INFO, stopStr);
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, $"OnStop error: {ex.Message}");
            }
        }

        #region Config
        /// <summary>
        /// Prefers sync_config.json and falls back to web_rep_sync_config.json; with neither file
        /// the defaults stay and nothing is logged. For paired keys, the first name wins and the
        /// second is read only when the first is missing. Any exception, such as bad JSON or a
        /// non-numeric port, stops the remaining keys; values assigned before it remain and a WARN
        /// is logged.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                string cfgPath = File.Exists(_configFile) ? _configFile : Path.Combine(_appDir, "web_rep_sync_config.json");
                if (File.Exists(cfgPath))
                {
                    string json = File.ReadAllText(cfgPath, Encoding.UTF8);
                    var serializer = new JavaScriptSerializer();
                    // JavaScriptSerializer gives numbers as boxed int or decimal and booleans as
                    // bool, which the Convert calls below accept; a string such as "abc" for a
                    // number throws and ends parsing.
                    var dict = serializer.Deserialize<Dictionary<string, object>>(json);
                    if (dict != null)
                    {
                        if (dict.ContainsKey("restaurant_id")) _restaurantId = Convert.ToString(dict["restaurant_id"]);
                        if (dict.ContainsKey("web_api_key")) _webApiKey = Convert.ToString(dict["web_api_key"]);
                        else if (dict.ContainsKey("api_key")) _webApiKey = Convert.ToString(dict["api_key"]);

                        if (dict.ContainsKey("web_sync_url")) _webSyncUrl = Convert.ToString(dict["web_sync_url"]);
                        else if (dict.ContainsKey("web_url")) _webSyncUrl = Convert.ToString(dict["web_url"]);

                        // Runs after web_sync_url is read, so the derivation uses the file's
                        // value. Without web_command_url, a sync URL ending in /loyalty/sync-cards
                        // becomes the same URL ending in /loyalty/service-commands; a sync URL
                        // without "/sync-cards" keeps the default command URL.
                        if (dict.ContainsKey("web_command_url")) _webCommandUrl = Convert.ToString(dict["web_command_url"]);
                        else if (!string.IsNullOrEmpty(_webSyncUrl) && _webSyncUrl.Contains("/sync-cards"))
                            _webCommandUrl = _webSyncUrl.Replace("/sync-cards", "/service-commands");

                        if (dict.ContainsKey("cardserv_host")) _cardServHost = Convert.ToString(dict["cardserv_host"]);
                        else if (dict.ContainsKey("server_host")) _cardServHost = Convert.ToString(dict["server_host"]);

                        if (dict.ContainsKey("cardserv_port")) _cardServPort = Convert.ToInt32(dict["cardserv_port"]);
                        else if (dict.ContainsKey("server_port")) _cardServPort = Convert.ToInt32(dict["server_port"]);

                        if (dict.ContainsKey("cardserv_user")) _cardServUser = Convert.ToString(dict["cardserv_user"]);
                        else if (dict.ContainsKey("pds_user")) _cardServUser = Convert.ToString(dict["pds_user"]);

                        if (dict.ContainsKey("cardserv_password")) _cardServPassword = Convert.ToString(dict["cardserv_password"]);
                        else if (dict.ContainsKey("pds_password")) _cardServPassword = Convert.ToString(dict["pds_password"]);

                        if (dict.ContainsKey("sync_interval_minutes")) _syncIntervalMinutes = Convert.ToInt32(dict["sync_interval_minutes"]);
                        else if (dict.ContainsKey("interval_minutes")) _syncIntervalMinutes = Convert.ToInt32(dict["interval_minutes"]);

                        if (dict.ContainsKey("command_interval_seconds")) _commandIntervalSeconds = Convert.ToInt32(dict["command_interval_seconds"]);
                        if (dict.ContainsKey("local_web_port")) _localWebPort = Convert.ToInt32(dict["local_web_port"]);
                        // Lowercased so that "LV" in the file still matches the "lv" checks.
                        if (dict.ContainsKey("language")) _language = Convert.ToString(dict["language"]).ToLowerInvariant();
                        if (dict.ContainsKey("log_level"))
                        {
                            // Uppercased to match the enum names, so "warn" becomes "WARN". A name
                            // that does not parse falls back to INFO instead of aborting the rest
                            // of LoadConfig.
                            string ll = Convert.ToString(dict["log_level"]).ToUpperInvariant();
                            try { _logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), ll); }
                            catch { _logLevel = LogLevel.INFO; }
                        }

                        // Parse SQL Settings
                        if (dict.ContainsKey("sql_enabled")) _sqlEnabled = Convert.ToBoolean(dict["sql_enabled"]);
                        if (dict.ContainsKey("sql_server")) _sqlServer = Convert.ToString(dict["sql_server"]);
                        if (dict.ContainsKey("sql_database")) _sqlDatabase = Convert.ToString(dict["sql_database"]);
                        if (dict.ContainsKey("sql_auth_type")) _sqlAuthType = Convert.ToString(dict["sql_auth_type"]);
                        if (dict.ContainsKey("sql_user")) _sqlUser = Convert.ToString(dict["sql_user"]);
                        if (dict.ContainsKey("sql_password")) _sqlPassword = Convert.ToString(dict["sql_password"]);
                        if (dict.ContainsKey("sql_sync_interval_minutes")) _sqlSyncIntervalMinutes = Convert.ToInt32(dict["sql_sync_interval_minutes"]);
                        if (dict.ContainsKey("sql_sync_mode")) _sqlSyncMode = Convert.ToString(dict["sql_sync_mode"]);

                        // Optional RK7 Ref configs
                        if (dict.ContainsKey("rk7_ref_url")) _rk7RefServerUrl = Convert.ToString(dict["rk7_ref_url"]);
                        if (dict.ContainsKey("rk7_ref_user")) _rk7RefUser = Convert.ToString(dict["rk7_ref_user"]);
                        if (dict.ContainsKey("rk7_ref_password")) _rk7RefPassword = Convert.ToString(dict["rk7_ref_password"]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.WARN, $"LoadConfig fallback to defaults: {ex.Message}");
            }
        }

        /// <summary>
        /// Derives the SQL push URL from the sync URL. An empty URL gives "". A URL with
        /// /loyalty/sync-cards has that part replaced, so ".../api/loyalty/sync-cards" becomes
        /// ".../api/rk7-sync/push-data". Any other URL gets "/rk7-sync/push-data" appended after
        /// trailing slashes are removed, so ".../api/" becomes ".../api/rk7-sync/push-data".
        /// </summary>
        private string GetSqlPushUrl()
        {
            if (string.IsNullOrEmpty(_webSyncUrl)) return "";
            if (!_webSyncUrl.Contains("/loyalty/sync-cards"))
                return _webSyncUrl.TrimEnd('/') + "/rk7-sync/push-data";
            return _webSyncUrl.Replace("/loyalty/sync-cards", "/rk7-sync/push-data");
        }

        /// <summary>
        /// Writes the whole current state to sync_config.json, even when the settings were loaded
        /// from the fallback file name, so later loads prefer this file. sql_push_url and version
        /// are written for readers of the file but are not read back by LoadConfig. A failed write
        /// is logged and the in-memory values stay changed.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                var dict = new Dictionary<string, object>
                {
                    { "restaurant_id", _restaurantId },
                    { "web_sync_url", _webSyncUrl },
                    { "sql_push_url", GetSqlPushUrl() },
                    { "web_command_url", _webCommandUrl },
                    { "web_api_key", _webApiKey },
                    { "cardserv_host", _cardServHost },
                    { "cardserv_port", _cardServPort },
                    { "cardserv_user", _cardServUser },
                    { "cardserv_password", _cardServPassword },
                    { "sync_interval_minutes", _syncIntervalMinutes },
                    { "command_interval_seconds", _commandIntervalSeconds },
                    { "local_web_port", _localWebPort },
                    { "language", _language },
                    { "log_level", _logLevel.ToString() },
                    { "version", SERVICE_VERSION },
                    { "sql_enabled", _sqlEnabled },
                    { "sql_server", _sqlServer },
                    { "sql_database", _sqlDatabase },
                    { "sql_auth_type", _sqlAuthType },
                    { "sql_user", _sqlUser },
                    { "sql_password", _sqlPassword },
                    { "sql_sync_interval_minutes", _sqlSyncIntervalMinutes },
                    { "sql_sync_mode", _sqlSyncMode },
                    { "rk7_ref_url", _rk7RefServerUrl },
                    { "rk7_ref_user", _rk7RefUser },
                    { "rk7_ref_password", _rk7RefPassword }
                };

                var serializer = new JavaScriptSerializer();
                // Overwrites the file in one call; the serializer writes single-line JSON.
                File.WriteAllText(_configFile, serializer.Serialize(dict), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log(LogLevel.ERROR, $"SaveConfig error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes an internet-shortcut file and an HTML page that redirects to the panel into the
        /// app folder, then copies the shortcut into each desktop and Start-menu folder that
        /// exists. Each write has its own try, so one denied folder does not stop the others; only
        /// a failure outside those blocks is logged.
        /// </summary>
        private void EnsureDesktopShortcuts()
        {
            try
            {
                string iconPath = Path.Combine(_appDir, "web_rep_sync.ico");
                // Uses web_rep_sync.ico from the app folder when present, and otherwise an icon
                // from shell32.dll.
                string iconLine = File.Exists(iconPath) ? $"IconIndex=0\r\nIconFile={iconPath}" : "IconIndex=0\r\nIconFile=shell32.dll,14";
                // Internet-shortcut format: an [InternetShortcut] section with URL and icon lines,
                // each ended by CRLF.
                string urlContent = $"[InternetShortcut]\r\nURL=http://127.0.0.1:{_localWebPort}/\r\n{iconLine}\r\n";

                try
                {
                    string urlFile = Path.Combine(_appDir, "WebRep Sync Local Tester.url");
                    File.WriteAllText(urlFile, urlContent, Encoding.ASCII);
                    // Redirects twice, by meta refresh and by script, and also shows a plain link.
                    string htmlRedirect = $"<!DOCTYPE html><html><head><meta http-equiv=\"refresh\" content=\"0;url=http://127.0.0.1:{_localWebPort}/\"></head><body><script>window.location.href='http://127.0.0.1:{_localWebPort}/';</script><p>Redirecting to <a href=\"http://127.0.0.1:{_localWebPort}/\">WebRep Sync Local Tester</a>...</p></body></html>";
                    string htmlFile = Path.Combine(_appDir, "Local_Diagnostic_Tester.html");
                    File.WriteAllText(htmlFile, htmlRedirect, Encoding.UTF8);
                }
                catch { }

                // The current account's desktop and Programs folders plus the all-users
                // equivalents; GetFolderPath can return an empty string, which the check below
                // skips.
                string[] deskFolders = {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                };
                foreach (string p in deskFolders)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                        {
                            string shortFile = Path.Combine(p, "WebRep Sync Local Tester.url");
                            File.WriteAllText(shortFile, urlContent, Encoding.ASCII);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.WARN, $"Failed to create shortcuts: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Compares enum values, so a message below _logLevel returns before any formatting. The
        /// lock serialises queue and file access between timer, pool and listener threads. The
        /// entry is queued before the file append, so it still reaches /api/logs when the write
        /// fails; every failure is swallowed and Log never throws.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            if (level < _logLevel) return;
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string formatted = $"[{ts}] [{level}] {message}";
            lock (_logLock)
            {
                try
                {
                    _recentLogs.Enqueue(formatted);
                    while (_recentLogs.Count > 300) _recentLogs.Dequeue();

                    // One file per local day, named sync_ followed by the year, month and day
                    // digits.
                    string logFile = Path.Combine(_logDir, $"sync_{DateTime.Now.ToString("yyyyMMdd")}.log");
                    File.AppendAllText(logFile, formatted + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        #region Local Web Server
        private void StartLocalWebServer()
        {
            try
            {
                _httpListener = new HttpListener();
                _httpListener.Prefixes.Add($"http://127.0.0.1:{_localWebPort}/");
                _httpListener.Prefixes.Add($"http://localhost:{_localWebPort}/");
                _httpListener.Start();
                _listenerRunning = true;

                _listenerThread = new Thread(ListenLoop);
                // A background thread does not keep the process alive on its own.
                _listenerThread.IsBackground = true;
                _listenerThread.Start();
                Log(LogLevel.INFO, _language == "lv" ? $"Iebūvētais lokālais Web testēšanas serveris palaists: http://127.0.0.1:{_localWebPort}/" : $"Embedded local Web diagnostic tester listening on http://127.0.0.1:{_localWebPort}/");
            }
            catch (Exception ex)
            {
                Log(LogLevel.WARN, $"Failed to start local web server on port {_localWebPort}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the flag before Stop so that ListenLoop exits and does not log the exception that
        /// Stop causes in the pending GetContext.
        /// </summary>
        private void StopLocalWebServer()
        {
            try
            {
                _listenerRunning = false;
                if (_httpListener != null && _httpListener.IsListening)
                {
                    _httpListener.Stop();
                    _httpListener.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts one request at a time and passes each to the thread pool, so a slow handler does
        /// not block new connections. An HttpListenerException, which Stop causes, ends the loop;
        /// any other exception is logged while running and the loop carries on.
        /// </summary>
        private void ListenLoop()
        {
            while (_listenerRunning && _httpListener != null && _httpListener.IsListening)
            {
                try
                {
                    var ctx = _httpListener.GetContext();
                    ThreadPool.QueueUserWorkItem(ProcessWebRequest, ctx);
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex)
                {
                    if (_listenerRunning) Log(LogLevel.WARN, $"ListenLoop warning: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Matches the lowercased path, so routes are case-insensitive, and adds CORS headers to
        /// every answer. Each branch closes the response and returns; anything unmatched gets a
        /// 404. A set-language, set-loglevel or similar body without the expected key skips its
        /// branch and also ends in the 404. An exception answers 500 with its message as the body.
        /// </summary>
        private void ProcessWebRequest(object state)
        {
            var ctx = (HttpListenerContext)state;
            var req = ctx.Request;
            var resp = ctx.Response;

            try
            {
                string path = req.Url.AbsolutePath.ToLowerInvariant();
                string panelOrigin = $"http://127.0.0.1:{_localWebPort}";
                resp.Headers.Add("Access-Control-Allow-Origin", panelOrigin);
                resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // A CORS preflight gets the headers above and an empty 200.
                if (req.HttpMethod == "OPTIONS")
                {
                    resp.StatusCode = 200;
                    resp.Close();
                    return;
                }

                // A POST from a page of another origin is refused, so only the panel itself changes settings or starts runs.
                string origin = req.Headers["Origin"];
                // Only POSTs are checked, and a request without an Origin header, as sent by
                // non-browser clients, passes. An Origin naming another host or port gets 403.
                if (req.HttpMethod == "POST" && !string.IsNullOrEmpty(origin) && origin != panelOrigin && origin != $"http://localhost:{_localWebPort}")
                {
                    resp.StatusCode = 403;
                    resp.Close();
                    return;
                }

                // Serve Index Page
                if (path == "/" || path == "/index.html")
                {
                    // Served for any method, with the same page for "/" and "/index.html".
                    ServeHtmlPage(resp);
                    return;
                }

                // API Endpoints
                if (path == "/api/status")
                {
                    ServeStatusJson(resp);
                    return;
                }
                if (path == "/api/folders")
                {
                    ServeFoldersJson(resp);
                    return;
                }
                if (path == "/api/logs")
                {
                    ServeLogsJson(resp);
                    return;
                }
                if (path == "/api/trigger-sync" && req.HttpMethod == "POST")
                {
                    // Queued on the pool and answered at once, so the reply says nothing about
                    // whether the sync succeeded.
                    ThreadPool.QueueUserWorkItem(_ => DoSync(true));
                    SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"message", "Sync triggered"} });
                    return;
                }
                if (path == "/api/set-language" && req.HttpMethod == "POST")
                {
                    string reqBody = ReadRequestBody(req);
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(reqBody);
                    if (d != null && d.ContainsKey("language"))
                    {
                        // Stored lowercased and persisted at once; later log messages switch
                        // language immediately.
                        _language = Convert.ToString(d["language"]).ToLowerInvariant();
                        SaveConfig();
                        SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"language", _language} });
                        return;
                    }
                }
                if (path == "/api/set-loglevel" && req.HttpMethod == "POST")
                {
                    string reqBody = ReadRequestBody(req);
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(reqBody);
                    if (d != null && d.ContainsKey("log_level"))
                    {
                        string ll = Convert.ToString(d["log_level"]).ToUpperInvariant();
                        // Unlike LoadConfig there is no INFO fallback: an unknown name throws, the
                        // outer catch answers 500, and the level is left unchanged.
                        _logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), ll);
                        SaveConfig();
                        SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"log_level", _logLevel.ToString()} });
                        return;
                    }
                }
                if (path == "/api/test-worker" && req.HttpMethod == "POST")
                {
                    string body = ReadRequestBody(req);
                    // The returned string is sent as the JSON body without further serialisation.
                    string workerResult = RunWorkerDirect(body);
                    resp.ContentType = "application/json; charset=utf-8";
                    byte[] wb = Encoding.UTF8.GetBytes(workerResult);
                    // The length is the UTF-8 byte count, which is larger than the character count
                    // when the text has non-ASCII characters.
                    resp.ContentLength64 = wb.Length;
                    resp.OutputStream.Write(wb, 0, wb.Length);
                    resp.Close();
                    return;
                }
                if (path == "/api/web/test-endpoints")
                {
                    SendJsonResponse(resp, TestWebEndpoints());
                    return;
                }

                // SQL API Endpoints
                if (path == "/api/sql/test")
                {
                    SendJsonResponse(resp, TestSqlConnection());
                    return;
                }
                if (path == "/api/sql/databases")
                {
                    SendJsonResponse(resp, ScanLocalDatabases());
                    return;
                }
                if (path == "/api/sql/sync" && req.HttpMethod == "POST")
                {
                    // Queued like /api/trigger-sync; the reply comes before the SQL run starts.
                    ThreadPool.QueueUserWorkItem(_ => DoSqlSync(true));
                    SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"message", "SQL sync triggered"} });
                    return;
                }
                // Only keys present in the body change, then the full config is saved and the SQL
                // timer is rescheduled. The timer is created even if sql_enabled was just set to
                // false. A null body still answers "ok".
                if (path == "/api/sql/config" && req.HttpMethod == "POST")
                {
                    string reqBody = ReadRequestBody(req);
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(reqBody);
                    if (d != null)
                    {
                        if (d.ContainsKey("sql_enabled")) _sqlEnabled = Convert.ToBoolean(d["sql_enabled"]);
                        if (d.ContainsKey("sql_server")) _sqlServer = Convert.ToString(d["sql_server"]);
                        if (d.ContainsKey("sql_database")) _sqlDatabase = Convert.ToString(d["sql_database"]);
                        if (d.ContainsKey("sql_auth_type")) _sqlAuthType = Convert.ToString(d["sql_auth_type"]);
                        if (d.ContainsKey("sql_user")) _sqlUser = Convert.ToString(d["sql_user"]);
                        if (d.ContainsKey("sql_password")) _sqlPassword = Convert.ToString(d["sql_password"]);
                        // A non-numeric value throws to the 500 handler; keys assigned before it
                        // stay changed in memory but are not saved.
                        if (d.ContainsKey("sql_sync_interval_minutes")) _sqlSyncIntervalMinutes = Convert.ToInt32(d["sql_sync_interval_minutes"]);
                        if (d.ContainsKey("sql_sync_mode")) _sqlSyncMode = Convert.ToString(d["sql_sync_mode"]);
                        SaveConfig();
                        // Created disabled with Infinite times, then armed by Change below.
                        if (_sqlTimer == null) _sqlTimer = new Timer(SqlSyncTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                        // The next SQL run comes after one full interval rather than at once; with
                        // 5, the first run is 5 minutes after saving and then every 5 minutes.
                        _sqlTimer.Change(TimeSpan.FromMinutes(_sqlSyncIntervalMinutes), TimeSpan.FromMinutes(_sqlSyncIntervalMinutes));
                    }
                    SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"message", "SQL config saved"} });
                    return;
                }

                // 404
                resp.StatusCode = 404;
                // Plain-text body with no content type set.
                byte[] err404 = Encoding.UTF8.GetBytes("Not Found");
                resp.OutputStream.Write(err404, 0, err404.Length);
                resp.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    // Setting the status can itself throw once output has started; the inner catch
                    // then drops the error and the connection is left as it is.
                    resp.StatusCode = 500;
                    byte[] b = Encoding.UTF8.GetBytes(ex.Message);
                    resp.OutputStream.Write(b, 0, b.Length);
                    resp.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Decodes with the request's own content encoding. Disposing the reader also closes the
        /// request input stream, so the body can be read only once.
        /// </summary>
        private string ReadRequestBody(HttpListenerRequest req)
        {
            using (var sr = new StreamReader(req.InputStream, req.ContentEncoding))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Closes the response after writing, so every caller returns straight after this call.
        /// </summary>
        private void SendJsonResponse(HttpListenerResponse resp, object obj)
        {
            var serializer = new JavaScriptSerializer();
            string jsonStr = serializer.Serialize(obj);
            resp.ContentType = "application/json; charset=utf-8";
            byte[] b = Encoding.UTF8.GetBytes(jsonStr);
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.Close();
        }

        /// <summary>
        /// Combines live settings with the contents of last_summary.json under "last_summary". A
        /// missing or unparsable file leaves an empty object there. Passwords and the web API key
        /// are not among the keys sent.
        /// </summary>
        private void ServeStatusJson(HttpListenerResponse resp)
        {
            var dict = new Dictionary<string, object>();
            string statusFile = FindDataFile("last_summary.json");
            if (File.Exists(statusFile))
            {
                try
                {
                    var ser = new JavaScriptSerializer();
                    dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusFile, Encoding.UTF8));
                }
                catch { }
            }

            var cleanDict = new Dictionary<string, object>
            {
                { "version", SERVICE_VERSION },
                { "restaurant_id", _restaurantId },
                { "cardserv_host", _cardServHost },
                { "cardserv_port", _cardServPort },
                { "web_sync_url", _webSyncUrl },
                { "sql_push_url", GetSqlPushUrl() },
                { "language", _language },
                { "log_level", _logLevel.ToString() },
                { "is_syncing", _isSyncing },
                { "server_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "sql_enabled", _sqlEnabled },
                { "sql_server", _sqlServer },
                { "sql_database", _sqlDatabase },
                { "sql_auth_type", _sqlAuthType },
                { "sql_user", _sqlUser },
                { "sql_sync_interval_minutes", _sqlSyncIntervalMinutes },
                { "sql_sync_mode", _sqlSyncMode },
                { "last_sql_sync", _lastSqlSyncTime == DateTime.MinValue ? "-" : _lastSqlSyncTime.ToString("yyyy-MM-dd HH:mm:ss") },
                { "last_summary", dict }
            };
            SendJsonResponse(resp, cleanDict);
        }

        /// <summary>
        /// Looks for the folder list in three places in turn: the foldersList key of
        /// last_summary.json, then the whole of folders.json, then an empty array. Any exception
        /// also gives the empty array, still with ok true.
        /// </summary>
        private void ServeFoldersJson(HttpListenerResponse resp)
        {
            try
            {
                string statusFile = FindDataFile("last_summary.json");
                if (File.Exists(statusFile))
                {
                    var ser = new JavaScriptSerializer();
                    var dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusFile, Encoding.UTF8));
                    if (dict != null && dict.ContainsKey("foldersList"))
                    {
                        SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"folders", dict["foldersList"]} });
                        return;
                    }
                }

                string foldersFile = FindDataFile("folders.json");
                if (File.Exists(foldersFile))
                {
                    var ser = new JavaScriptSerializer();
                    var obj = ser.Deserialize<object>(File.ReadAllText(foldersFile, Encoding.UTF8));
                    SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"folders", obj} });
                    return;
                }
            }
            catch { }
            SendJsonResponse(resp, new Dictionary<string, object> { {"ok", true}, {"folders", new object[] { }} });
        }

        private void ServeLogsJson(HttpListenerResponse resp)
        {
            List<string> logsList = new List<string>();
            lock (_logLock)
            {
                // Copies the queue under the lock so serialisation and sending happen outside it
                // and Log calls are not held up by a slow client.
                logsList = new List<string>(_recentLogs);
            }
            SendJsonResponse(resp, new Dictionary<string, object> { {"logs", logsList} });
        }
        #endregion
    }
}
