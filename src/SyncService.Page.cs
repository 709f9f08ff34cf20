/*
 * Sends one self-contained diagnostics web page (markup, styles and browser script in a single
 * string) as the body of an HttpListenerResponse, then closes that response. The method keeps no
 * state of its own: it encodes the page as UTF-8, sets the content type and byte length, writes
 * the bytes in one call and closes the response, in that order. Everything else happens in the
 * browser. The page's script calls JSON paths under /api/ on the same host for status, card
 * folders, logs, SQL settings, cloud endpoint checks and card operations. It re-reads /api/status
 * every 10 seconds and /api/logs every 4 seconds.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Net;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Collections.Concurrent;


namespace WebRepSyncService
{
  public partial class SyncService : ServiceBase
  {
    private void ServeHtmlPage(HttpListenerResponse resp) {      string htmlPage = @"<!DOCTYPE html>
<html lang=""lv"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<title>WebRep Sync Diagnostic Tester &bull; r_keeper 7 &amp; UCS CardServ</title>
<style>
  :root {
    --bg-primary: #0a0f1d;
    --bg-card: #111a2e;
    --bg-card-hover: #16223d;
    --border-color: #1e293b;
    --border-highlight: #38bdf8;
    --text-primary: #f8fafc;
    --text-secondary: #94a3b8;
    --text-muted: #64748b;
    --accent: #3b82f6;
    --accent-hover: #2563eb;
    --accent-glow: rgba(59, 130, 246, 0.35);
    --success: #10b981;
    --success-bg: rgba(16, 185, 129, 0.15);
    --success-border: rgba(16, 185, 129, 0.35);
    --danger: #ef4444;
    --danger-bg: rgba(239, 68, 68, 0.15);
    --danger-border: rgba(239, 68, 68, 0.35);
    --warning: #f59e0b;
    --warning-bg: rgba(245, 158, 11, 0.15);
    --warning-border: rgba(245, 158, 11, 0.35);
    --input-bg: #070c18;
    --input-color: #f8fafc;
    --input-border: #334155;
    --log-bg: #040711;
    --log-color: #e2e8f0;
    --json-bg: #070c18;
    --json-color: #cbd5e1;
    --section-header: #38bdf8;
    --fieldset-bg: #0d1527;
    --tab-nav-bg: #0d1527;
    --tab-nav-border: #1e293b;
    --tab-btn-text: #94a3b8;
    --tab-btn-hover-bg: rgba(255, 255, 255, 0.07);
    --tab-btn-hover-text: #ffffff;
    --tab-active-bg: #1e293b;
    --tab-active-text: #38bdf8;
    --tab-active-border: #38bdf8;
    --tab-active-shadow: 0 4px 14px rgba(0, 0, 0, 0.45);
    --chip-bg: #1e293b;
    --chip-border: #475569;
    --chip-text: #f8fafc;
    --card-shadow: 0 4px 16px rgba(0, 0, 0, 0.35);
    --card-shadow-hover: 0 8px 24px rgba(0, 0, 0, 0.5);
    --metric-bg: #0d1527;
    --metric-border: #1e293b;
  }
  [data-theme=""light""] {
    --bg-primary: #f8fafc;
    --bg-card: #ffffff;
    --bg-card-hover: #f1f5f9;
    --border-color: #e2e8f0;
    --border-highlight: #2563eb;
    --text-primary: #0f172a;
    --text-secondary: #334155;
    --text-muted: #64748b;
    --accent: #2563eb;
    --accent-hover: #1d4ed8;
    --accent-glow: rgba(37, 99, 235, 0.15);
    --success: #059669;
    --success-bg: #ecfdf5;
    --success-border: #a7f3d0;
    --danger: #dc2626;
    --danger-bg: #fef2f2;
    --danger-border: #fecaca;
    --warning: #d97706;
    --warning-bg: #fffbeb;
    --warning-border: #fde68a;
    --input-bg: #ffffff;
    --input-color: #0f172a;
    --input-border: #cbd5e1;
    --log-bg: #0f172a;
    --log-color: #f8fafc;
    --json-bg: #f8fafc;
    --json-color: #0f172a;
    --section-header: #1d4ed8;
    --fieldset-bg: #f8fafc;
    --tab-nav-bg: #e2e8f0;
    --tab-nav-border: #cbd5e1;
    --tab-btn-text: #334155;
    --tab-btn-hover-bg: #ffffff;
    --tab-btn-hover-text: #0f172a;
    --tab-active-bg: #ffffff;
    --tab-active-text: #1d4ed8;
    --tab-active-border: #93c5fd;
    --tab-active-shadow: 0 4px 12px rgba(37, 99, 235, 0.14), 0 1px 3px rgba(0, 0, 0, 0.05);
    --chip-bg: #f1f5f9;
    --chip-border: #cbd5e1;
    --chip-text: #1e293b;
    --card-shadow: 0 1px 3px rgba(15, 23, 42, 0.06), 0 6px 16px -2px rgba(15, 23, 42, 0.04);
    --card-shadow-hover: 0 4px 6px -1px rgba(15, 23, 42, 0.07), 0 12px 24px -4px rgba(15, 23, 42, 0.08);
    --metric-bg: #f8fafc;
    --metric-border: #e2e8f0;
  }
  * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; }
  body { background: var(--bg-primary); color: var(--text-primary); padding: 18px 24px; line-height: 1.5; transition: background 0.25s cubic-bezier(0.16, 1, 0.3, 1), color 0.25s ease; min-height: 100vh; }
  
  /* Top App Bar */
  .top-bar { display: flex; justify-content: space-between; align-items: center; border-bottom: 1px solid var(--border-color); padding-bottom: 14px; margin-bottom: 20px; flex-wrap: wrap; gap: 14px; }
  .title-group { display: flex; align-items: center; gap: 12px; }
  .title-icon { width: 42px; height: 42px; border-radius: 10px; background: linear-gradient(135deg, var(--accent), #1d4ed8); display: flex; align-items: center; justify-content: center; font-size: 1.4rem; box-shadow: 0 4px 12px var(--accent-glow); flex-shrink: 0; color: #ffffff; }
  .title-group h1 { font-size: 1.3rem; font-weight: 800; color: var(--text-primary); display: flex; align-items: center; gap: 8px; letter-spacing: -0.02em; }
  .badge { background: rgba(59, 130, 246, 0.12); color: var(--accent); padding: 3px 10px; border-radius: 9999px; font-size: 0.75rem; font-weight: 700; border: 1px solid var(--accent); display: inline-flex; align-items: center; gap: 4px; }
  .badge.success { background: var(--success-bg); color: var(--success); border-color: var(--success-border); }
  .badge.warning { background: var(--warning-bg); color: var(--warning); border-color: var(--warning-border); }
  .badge.danger { background: var(--danger-bg); color: var(--danger); border-color: var(--danger-border); }
  .tag-pills-row { display: flex; gap: 6px; flex-wrap: wrap; margin-top: 5px; }
  .tag-pill { font-size: 0.74rem; font-weight: 600; padding: 2px 8px; border-radius: 6px; background: var(--fieldset-bg); border: 1px solid var(--border-color); color: var(--text-muted); }

  .top-controls { display: flex; gap: 10px; align-items: center; flex-wrap: wrap; }
  
  /* Navigation Tabs - Modern Adaptive Segmented Control */
  .tabs-nav { display: flex; gap: 6px; background: var(--tab-nav-bg); padding: 6px; border-radius: 12px; border: 1.5px solid var(--tab-nav-border); margin-bottom: 22px; overflow-x: auto; box-shadow: inset 0 1px 2px rgba(0, 0, 0, 0.04); }
  .tab-btn { background: transparent; color: var(--tab-btn-text); border: 1.5px solid transparent; padding: 9px 18px; border-radius: 8px; font-weight: 600; font-size: 0.88rem; cursor: pointer; transition: all 0.2s cubic-bezier(0.16, 1, 0.3, 1); display: inline-flex; align-items: center; gap: 8px; white-space: nowrap; user-select: none; }
  .tab-btn:hover { color: var(--tab-btn-hover-text); background: var(--tab-btn-hover-bg); transform: translateY(-1px); }
  .tab-btn.active { background: var(--tab-active-bg); color: var(--tab-active-text); box-shadow: var(--tab-active-shadow); border: 1.5px solid var(--tab-active-border); font-weight: 700; transform: translateY(-1px); }
  .tab-badge { font-size: 0.72rem; padding: 2px 8px; border-radius: 999px; font-weight: 700; background: var(--success-bg); color: var(--success); border: 1px solid var(--success-border); }
  .tab-badge.warning { background: var(--warning-bg); color: var(--warning); border-color: var(--warning-border); }

  /* Tab Panes with Smooth Entrance Animation */
  .tab-pane { display: none; opacity: 0; transform: translateY(8px); transition: opacity 0.25s cubic-bezier(0.16, 1, 0.3, 1), transform 0.25s cubic-bezier(0.16, 1, 0.3, 1); }
  .tab-pane.active { display: block; opacity: 1; transform: translateY(0); }

  /* Common Components & Micro-interactions */
  button { background: var(--accent); color: white; border: none; padding: 9px 16px; border-radius: 8px; font-weight: 700; cursor: pointer; transition: all 0.2s cubic-bezier(0.16, 1, 0.3, 1); font-size: 0.86rem; display: inline-flex; align-items: center; gap: 6px; box-shadow: 0 1px 2px rgba(0, 0, 0, 0.08); }
  button:hover { background: var(--accent-hover); transform: translateY(-2px); box-shadow: 0 4px 14px var(--accent-glow); }
  button:active { transform: translateY(0) scale(0.98); }
  button:disabled { opacity: 0.6; cursor: not-allowed; transform: none !important; box-shadow: none !important; }
  button.danger { background: var(--danger); }
  button.danger:hover { background: #b91c1c; box-shadow: 0 4px 14px var(--danger-border); }
  button.success { background: var(--success); }
  button.success:hover { background: #047857; box-shadow: 0 4px 14px var(--success-border); }
  button.secondary { background: var(--bg-card); color: var(--text-primary); border: 1.5px solid var(--border-color); }
  button.secondary:hover { background: var(--fieldset-bg); border-color: var(--accent); box-shadow: 0 2px 8px rgba(0,0,0,0.06); }
  button.warning { background: var(--warning); color: #000; }
  
  select, input, textarea { background: var(--input-bg); border: 1.5px solid var(--input-border); color: var(--input-color); padding: 9px 12px; border-radius: 8px; font-size: 0.88rem; font-weight: 600; transition: border-color 0.2s, box-shadow 0.2s; }
  select:focus, input:focus, textarea:focus { outline: none; border-color: var(--accent); box-shadow: 0 0 0 3px var(--accent-glow); }
  
  /* Cards & Grid */
  .grid-cards { display: grid; grid-template-columns: repeat(auto-fit, minmax(340px, 1fr)); gap: 20px; margin-bottom: 24px; }
  .card { background: var(--bg-card); border: 1.5px solid var(--border-color); border-radius: 12px; padding: 20px; display: flex; flex-direction: column; box-shadow: var(--card-shadow); transition: transform 0.2s cubic-bezier(0.16, 1, 0.3, 1), box-shadow 0.2s cubic-bezier(0.16, 1, 0.3, 1), border-color 0.2s; }
  .card:hover { border-color: var(--border-highlight); box-shadow: var(--card-shadow-hover); }
  .card h2 { font-size: 1.05rem; font-weight: 700; margin-bottom: 16px; color: var(--section-header); display: flex; justify-content: space-between; align-items: center; border-bottom: 1.5px solid var(--border-color); padding-bottom: 10px; }
  
  /* Clean Data Row Lists */
  .info-list { display: flex; flex-direction: column; gap: 2px; }
  .info-row { display: flex; justify-content: space-between; align-items: center; padding: 7px 0; border-bottom: 1px solid var(--border-color); font-size: 0.86rem; }
  .info-row:last-child { border-bottom: none; }
  .info-label { color: var(--text-secondary); font-weight: 600; }
  .info-val { color: var(--text-primary); font-weight: 700; text-align: right; }
  .mono-badge { font-family: 'Consolas', 'Cascadia Code', monospace; font-size: 0.82rem; padding: 2px 7px; background: var(--fieldset-bg); border-radius: 6px; border: 1px solid var(--border-color); }
  
  /* Mini KPI Metric Grid for Local DB Stats */
  .metric-grid { display: grid; grid-template-columns: repeat(2, 1fr); gap: 10px; margin: 14px 0 10px 0; padding: 12px; background: var(--metric-bg); border: 1.5px solid var(--metric-border); border-radius: 10px; }
  .metric-item { display: flex; flex-direction: column; gap: 3px; }
  .metric-label { font-size: 0.72rem; text-transform: uppercase; letter-spacing: 0.04em; color: var(--text-muted); font-weight: 700; }
  .metric-val { font-size: 1.05rem; font-weight: 800; color: var(--accent); }

  .field-row { display: flex; flex-direction: column; margin-bottom: 14px; min-width: 0; }
  .field-row > div { min-width: 0; }
  .field-row label { font-size: 0.82rem; color: var(--text-secondary); margin-bottom: 6px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.04em; }
  .form-grid-3 { display: grid; grid-template-columns: repeat(auto-fit, minmax(250px, 1fr)); gap: 14px; }
  .form-group-box { background: var(--fieldset-bg); border: 1.5px solid var(--border-color); border-radius: 10px; padding: 16px; margin-bottom: 16px; }
  .form-group-box h3 { font-size: 0.88rem; text-transform: uppercase; letter-spacing: 0.05em; color: var(--section-header); margin-bottom: 12px; font-weight: 700; border-bottom: 1.5px dashed var(--border-color); padding-bottom: 6px; }
  
  .stat-val { color: var(--accent); font-weight: 700; font-size: 0.96rem; }
  .quick-links { display: flex; gap: 8px; flex-wrap: wrap; margin-top: 14px; }
  
  /* Status Pill with Radar Pulse Animation */
  .status-pill { position: relative; display: inline-block; width: 9px; height: 9px; border-radius: 50%; background: var(--success); margin-right: 8px; }
  .status-pill::after { content: ''; position: absolute; top: -3px; left: -3px; right: -3px; bottom: -3px; border-radius: 50%; border: 1.5px solid var(--success); animation: pulseRadar 2s infinite cubic-bezier(0.4, 0, 0.6, 1); }
  @keyframes pulseRadar { 0% { transform: scale(0.8); opacity: 0.9; } 50% { transform: scale(1.6); opacity: 0; } 100% { transform: scale(0.8); opacity: 0.9; } }
  
  .json-result { background: var(--json-bg); border: 1.5px solid var(--border-color); border-radius: 8px; padding: 14px; font-family: 'Consolas', 'Cascadia Code', monospace; font-size: 0.85rem; font-weight: 600; color: var(--json-color); max-height: 260px; overflow-y: auto; white-space: pre-wrap; margin-top: 10px; line-height: 1.45; }

  /* Clickable DB Chips */
  .db-chip { background: var(--chip-bg); color: var(--chip-text); border: 1.5px solid var(--chip-border); padding: 5px 12px; border-radius: 20px; font-size: 0.82rem; font-weight: 700; cursor: pointer; transition: all 0.15s ease; display: inline-flex; align-items: center; gap: 5px; }
  .db-chip:hover { border-color: var(--accent); color: var(--accent); transform: translateY(-1px); }
  .db-chip.active { background: var(--accent); color: #ffffff; border-color: var(--accent); box-shadow: 0 2px 8px var(--accent-glow); }

  /* Full Logs Console Tab */
  .logs-toolbar { display: flex; justify-content: space-between; align-items: center; gap: 10px; margin-bottom: 14px; flex-wrap: wrap; background: var(--bg-card); padding: 12px 16px; border-radius: 10px; border: 1.5px solid var(--border-color); box-shadow: var(--card-shadow); }
  .filter-group { display: flex; gap: 6px; align-items: center; flex-wrap: wrap; }
  .filter-btn { background: transparent; color: var(--text-secondary); border: 1.5px solid var(--border-color); padding: 6px 12px; border-radius: 6px; font-size: 0.8rem; font-weight: 600; cursor: pointer; transition: all 0.15s ease; }
  .filter-btn:hover { background: var(--fieldset-bg); color: var(--text-primary); }
  .filter-btn.active { background: var(--accent); color: white; border-color: var(--accent); box-shadow: 0 2px 6px var(--accent-glow); }
  .full-log-viewer { background: var(--log-bg); border: 1.5px solid var(--border-color); border-radius: 10px; padding: 16px; font-family: 'Consolas', 'Cascadia Code', monospace; font-size: 0.84rem; font-weight: 500; color: var(--log-color); height: calc(100vh - 280px); min-height: 480px; overflow-y: auto; white-space: pre-wrap; line-height: 1.45; }
  
  /* Toast Notification */
  .toast { position: fixed; bottom: 24px; right: 24px; background: #1e293b; color: #fff; border: 1.5px solid var(--accent); padding: 12px 18px; border-radius: 10px; box-shadow: 0 6px 20px rgba(0,0,0,0.4); font-size: 0.88rem; font-weight: 600; z-index: 9999; display: none; animation: slideIn 0.3s cubic-bezier(0.16, 1, 0.3, 1); }
  @keyframes slideIn { from { transform: translateY(20px); opacity: 0; } to { transform: translateY(0); opacity: 1; } }
</style>
</head>
<body>

  <!-- Top App Bar -->
  <header class=""top-bar"">
    <div class=""title-group"">
      <div class=""title-icon"">&#128179;</div>
      <div>
        <h1>WebRep Sync Diagnostic Tester <span class=""badge"" id=""verBadge"">v1.222.0</span></h1>
        <div class=""tag-pills-row"">
          <span class=""tag-pill"">&#128187; Windows dators vai serveris</span>
          <span class=""tag-pill"">&#128452; r_keeper 7 MS SQL</span>
          <span class=""tag-pill"">&#128268; CardServ TCP 3052</span>
          <span class=""tag-pill"">&#128203; 18 PCards Properties</span>
        </div>
      </div>
    </div>
    <div class=""top-controls"">
      <button onclick=""toggleTheme()"" class=""secondary"" id=""btnTheme"" title=""Pārslēgt motīvu"">&#127769; Tumšais režīms</button>
      <select id=""selLang"" onchange=""changeLang(this.value)"" style=""font-size: 0.82rem;"">
        <option value=""lv"" selected>Latviešu (LV)</option>
        <option value=""en"">English (EN)</option>
      </select>
      <button onclick=""triggerSync()"" class=""success"">&#128260; <span id=""lblTriggerSync"">Pilna Sinhronizācija</span></button>
    </div>
  </header>

  <!-- Navigation Tabs (Sadalītās GUI Cilnes) -->
  <nav class=""tabs-nav"" role=""tablist"">
    <button class=""tab-btn active"" id=""btn-tab-overview"" onclick=""switchTab('overview')"">
      <span>&#128202;</span> Pārskats &amp; Statuss
    </button>
    <button class=""tab-btn"" id=""btn-tab-sql"" onclick=""switchTab('sql')"">
      <span>&#128452;</span> r_keeper 7 MS SQL Datubāze <span class=""tab-badge"" id=""tabSqlBadge"">Aktīvs</span>
    </button>
    <button class=""tab-btn"" id=""btn-tab-cards"" onclick=""switchTab('cards')"">
      <span>&#128179;</span> Karšu Testēšana &amp; PDS (18 Lauki)
    </button>
    <button class=""tab-btn"" id=""btn-tab-logs"" onclick=""switchTab('logs')"">
      <span>&#128220;</span> Žurnālu Skatīšanās <span class=""tab-badge"" id=""tabLogBadge"">Live</span>
    </button>
  </nav>

  <!-- TAB 1: Pārskats & Statuss (Overview) -->
  <div class=""tab-pane active"" id=""pane-overview"">
    <div class=""grid-cards"">
      <!-- System Status Card -->
      <div class=""card"">
        <h2><span>&#128202; Servisa &amp; Tīkla Statuss</span> <span style=""font-size: 0.78rem; color: var(--text-muted); font-weight: 500;"" id=""lastUpdated"">-</span></h2>
        
        <div class=""info-list"">
          <div class=""info-row"">
            <span class=""info-label"">Servisa Statuss:</span>
            <span class=""info-val""><span class=""status-pill""></span><span id=""srvState"" style=""color: var(--success); font-weight: 700;"">Darbojas (Online)</span></span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">Restorāna Kods:</span>
            <span class=""info-val stat-val"" id=""txtRestId"">...</span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">UCS CardServ:</span>
            <span class=""info-val mono-badge"" id=""txtCardServ"">...</span>
          </div>
          <div class=""info-row"" style=""flex-direction: column; align-items: flex-start; gap: 4px;"">
            <div style=""display: flex; justify-content: space-between; width: 100%; align-items: center;"">
              <span class=""info-label"">Mākoņa Webhook:</span>
              <span id=""webQuickBadge"" class=""badge"" style=""display: none;""></span>
            </div>
            <span class=""mono-badge"" id=""txtWebEndpoint"" style=""font-size: 0.78rem; word-break: break-all; width: 100%;"">...</span>
          </div>
        </div>

        <!-- Mini KPI Grid for Local DB Stats -->
        <div class=""metric-grid"">
          <div class=""metric-item"">
            <span class=""metric-label"">Kartes lokālajā DB</span>
            <span class=""metric-val"" id=""txtCardCount"">-</span>
          </div>
          <div class=""metric-item"">
            <span class=""metric-label"">Hierarhijas mapes</span>
            <span class=""metric-val"" id=""txtFolderCount"">-</span>
          </div>
          <div class=""metric-item"">
            <span class=""metric-label"">Transakciju ieraksti</span>
            <span class=""metric-val"" id=""txtTxCount"">-</span>
          </div>
          <div class=""metric-item"">
            <span class=""metric-label"">Pēdējā PDS sinhronizācija</span>
            <span class=""metric-val"" style=""font-size: 0.82rem; font-family: monospace; font-weight: 600;"" id=""txtLastSync"">-</span>
          </div>
        </div>

        <div class=""quick-links"">
          <button onclick=""testWebEndpoints()"" class=""primary"" id=""btnTestWeb"">&#127760; Testēt Web Endpoints</button>
          <button onclick=""testWorkerStatus()"" class=""secondary"">&#128269; Testēt CardServ Socket (TCP 3052)</button>
          <button onclick=""loadStatus(); loadFolders();"" class=""secondary"">&#128259; Pārlādēt Datus</button>
        </div>

        <!-- Live Web Endpoints Diagnostikas Panelis -->
        <div id=""webEndpointsPanel"" style=""display: none; margin-top: 16px; padding: 14px; background: var(--fieldset-bg); border-radius: 10px; border: 1.5px solid var(--border-color);"">
          <div style=""display: flex; justify-content: space-between; align-items: center; margin-bottom: 8px;"">
            <strong style=""font-size: 0.88rem; color: var(--section-header); display: flex; align-items: center; gap: 6px;"">
              <span>&#127760;</span> Mākoņa Web Endpoints Pārbaude
            </strong>
            <span id=""webEndpointsBadge"" class=""badge"">Pārbauda...</span>
          </div>
          <div id=""webEndpointsStatusText"" style=""font-size: 0.8rem; color: var(--text-muted); margin-bottom: 10px;"">
            Veic pieprasījumus uz mākoņa API un pārbauda atbildes...
          </div>
          <div id=""webEndpointsList"" style=""display: flex; flex-direction: column; gap: 8px;"">
            <!-- Dinamiski ģenerēti rezultāti -->
          </div>
        </div>
      </div>

      <!-- SQL Quick Summary Card -->
      <div class=""card"">
        <h2><span>&#128452; r_keeper 7 SQL Kopsavilkums</span> <span id=""sqlPill"" class=""badge success"">SQL Aktīvs</span></h2>
        
        <div class=""info-list"">
          <div class=""info-row"">
            <span class=""info-label"">SQL Serveris / Instance:</span>
            <span class=""info-val stat-val"" id=""txtSqlServer"" style=""font-size: 0.95rem;"">...</span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">Datubāze:</span>
            <span class=""info-val stat-val"" id=""txtSqlDb"" style=""font-size: 0.95rem;"">...</span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">Autorizācija:</span>
            <span class=""info-val"" id=""txtSqlAuth"">...</span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">Sinhronizācija:</span>
            <span class=""info-val""><span id=""txtSqlSyncStatus"">Iespējota</span> (<span id=""txtSqlInterval"">5</span> min, <span id=""txtSqlMode"">incremental</span>)</span>
          </div>
          <div class=""info-row"">
            <span class=""info-label"">Pēdējā SQL sinhronizācija:</span>
            <span class=""info-val mono-badge"" id=""txtLastSqlSync"">-</span>
          </div>
          <div class=""info-row"" style=""flex-direction: column; align-items: flex-start; gap: 4px;"">
            <div style=""display: flex; justify-content: space-between; width: 100%; align-items: center;"">
              <span class=""info-label"">Mākoņa SQL Push API:</span>
              <span id=""sqlQuickBadge"" class=""badge"" style=""display: none;""></span>
            </div>
            <span class=""mono-badge"" id=""txtSqlPushUrl"" style=""font-size: 0.78rem; word-break: break-all; width: 100%;"">...</span>
          </div>
        </div>

        <div class=""quick-links"" style=""margin-top: auto; padding-top: 14px;"">
          <button onclick=""testSqlPushEndpoint()"" class=""primary"" id=""btnTestSqlPush"">&#127760; Testēt SQL Push API</button>
          <button onclick=""switchTab('sql')"" class=""secondary"">&#9881;&#65039; Atvērt SQL Konfigurāciju</button>
          <button onclick=""triggerSqlSync()"" class=""success"">&#9889; Sinhronizēt SQL Tagad</button>
        </div>
      </div>
    </div>
  </div>

  <!-- TAB 2: r_keeper 7 MS SQL Datubāze (SQL Config & Sync) -->
  <div class=""tab-pane"" id=""pane-sql"">
    <div class=""grid-cards"">
      <!-- SQL Configuration Card -->
      <div class=""card"" style=""grid-column: span 2;"">
        <h2>
          <span>&#9881;&#65039; r_keeper 7 MS SQL Servera &amp; Datubāzes Konfigurācija</span>
          <span class=""badge"" id=""sqlCfgBadge"">Lokāls Savienojums</span>
        </h2>
        <p style=""font-size: 0.82rem; color: var(--text-muted); margin-bottom: 16px;"">
          Konfigurējiet vietējo r_keeper 7 MS SQL datubāzes savienojumu uz šī Windows datora vai servera. Sinhronizācija notiek no iekšpuses uz āru, bez ārējiem portiem vai rūtera konfigurācijas.
        </p>
        
        <div class=""form-grid-3"">
          <!-- Server instance -->
          <div class=""field-row"">
            <label>SQL Serveris / Instance:</label>
            <div style=""display: flex; gap: 6px;"">
              <input type=""text"" id=""cfgSqlServer"" value=""(local)"" style=""flex: 1; min-width: 120px;"" oninput=""markConfigDirty()"" />
              <button type=""button"" class=""secondary"" onclick=""document.getElementById('cfgSqlServer').value='(local)'; markConfigDirty();"">(local)</button>
              <button type=""button"" class=""secondary"" onclick=""document.getElementById('cfgSqlServer').value='(local)\\SQLEXPRESS'; markConfigDirty();"">SQLEXPRESS</button>
            </div>
          </div>

          <!-- Auth Type -->
          <div class=""field-row"">
            <label>Autentifikācijas veids:</label>
            <div style=""display: flex; gap: 14px; align-items: center; padding-top: 6px; flex-wrap: wrap;"">
              <label style=""display: flex; align-items: center; gap: 6px; cursor: pointer; text-transform: none; color: var(--text-primary); font-size: 0.85rem; font-weight: 600;"">
                <input type=""radio"" name=""cfgSqlAuth"" id=""rbSqlSql"" value=""sql"" checked onchange=""toggleSqlAuthFields(); markConfigDirty()"" /> SQL Lietotājs
              </label>
              <label style=""display: flex; align-items: center; gap: 6px; cursor: pointer; text-transform: none; color: var(--text-primary); font-size: 0.85rem; font-weight: 600;"">
                <input type=""radio"" name=""cfgSqlAuth"" id=""rbSqlWin"" value=""windows"" onchange=""toggleSqlAuthFields(); markConfigDirty()"" /> Windows (Trusted)
              </label>
            </div>
          </div>

          <!-- Interval & Mode -->
          <div class=""field-row"">
            <label>Sinhronizācijas intervāls un režīms:</label>
            <div style=""display: flex; gap: 8px;"">
              <input type=""number"" id=""cfgSqlInterval"" min=""1"" max=""1440"" value=""5"" style=""width: 80px;"" title=""Intervāls minūtēs"" oninput=""markConfigDirty()"" />
              <select id=""cfgSqlMode"" style=""flex: 1;"" onchange=""markConfigDirty()"">
                <option value=""incremental"" selected>incremental (inkrementāli)</option>
                <option value=""full"">full (pilna pārlāde)</option>
              </select>
            </div>
          </div>

          <!-- User -->
          <div class=""field-row"" id=""rowSqlUser"">
            <label>SQL Lietotājs (Login):</label>
            <input type=""text"" id=""cfgSqlUser"" value=""sa"" oninput=""markConfigDirty()"" />
          </div>

          <!-- Pass -->
          <div class=""field-row"" id=""rowSqlPass"">
            <label>SQL Parole (Password):</label>
            <input type=""password"" id=""cfgSqlPassword"" value="""" placeholder=""●●●●●●●●"" />
          </div>

          <!-- Datubāzes nosaukums (Dedicated full-width row) -->
          <div class=""field-row"" style=""grid-column: 1 / -1; background: var(--metric-bg); padding: 14px; border-radius: 8px; border: 1.5px solid var(--metric-border); margin-top: 4px;"">
            <label for=""cfgSqlDb"" style=""color: var(--section-header); font-size: 0.86rem;"">Datubāzes nosaukums (MS SQL DB):</label>
            <div style=""display: flex; gap: 10px; align-items: center; flex-wrap: wrap;"">
              <input type=""text"" id=""cfgSqlDb"" value=""Rk7_jurmala_new"" style=""flex: 2; min-width: 200px; font-weight: 700; height: 38px;"" oninput=""markConfigDirty()"" placeholder=""Ievadiet datubāzes nosaukumu"" />
              <select id=""cfgSqlDbSelect"" onchange=""onDbSelectChanged(this.value)"" style=""flex: 2; min-width: 220px; font-weight: 700; height: 38px;"">
                <option value="""">-- Izvēlieties no atrastajām DB --</option>
              </select>
              <button type=""button"" class=""primary"" onclick=""scanSqlDatabases()"" id=""btnScanDb"" style=""white-space: nowrap; padding: 0 20px; height: 38px; font-weight: 700;"">&#128269; Skenēt DB</button>
            </div>
            <div id=""dbChipsContainer"" style=""display: flex; gap: 8px; flex-wrap: wrap; margin-top: 10px; align-items: center;"">
              <span style=""font-size: 0.78rem; font-weight: 700; color: var(--text-secondary);"">Atrastās DB:</span>
              <span id=""dbChipsList"" style=""display: inline-flex; gap: 6px; flex-wrap: wrap;""><span style=""color: var(--text-muted); font-size: 0.78rem;"">Nospiediet 'Skenēt DB' lai atrastu</span></span>
            </div>
          </div>

          <!-- Mākoņa SQL Push API informācija un pārbaude -->
          <div class=""field-row"" style=""grid-column: 1 / -1; background: var(--fieldset-bg); padding: 12px 14px; border-radius: 8px; border: 1.5px solid var(--border-color); margin-top: 2px;"">
            <div style=""display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px; flex-wrap: wrap; gap: 6px;"">
              <label style=""color: var(--section-header); margin-bottom: 0; font-size: 0.86rem;"">Mākoņa SQL Datu Saņēmēja API (Push Target Endpoint):</label>
              <span id=""cfgSqlPushBadge"" class=""badge"" style=""display: none;""></span>
            </div>
            <div style=""display: flex; gap: 10px; align-items: center; flex-wrap: wrap;"">
              <span class=""mono-badge"" id=""cfgSqlPushUrlDisplay"" style=""font-size: 0.82rem; flex: 1; min-width: 220px; word-break: break-all;"">...</span>
              <button type=""button"" class=""secondary"" onclick=""testSqlPushEndpoint()"" id=""btnTestSqlPushCfg"" style=""white-space: nowrap; padding: 0 16px; height: 36px;"">&#127760; Testēt Savienojumu</button>
            </div>
          </div>
        </div>

        <div style=""display: flex; align-items: center; justify-content: space-between; margin-top: 14px; padding-top: 14px; border-top: 1px solid var(--border-color); flex-wrap: wrap; gap: 10px;"">
          <label style=""display: flex; align-items: center; gap: 8px; cursor: pointer; font-weight: 600; font-size: 0.85rem;"">
            <input type=""checkbox"" id=""cfgSqlEnabled"" checked onchange=""markConfigDirty()"" /> Iespējot automātisko SQL datu sinhronizāciju
          </label>
          <div style=""display: flex; gap: 8px; flex-wrap: wrap;"">
            <button onclick=""testSqlConnection()"" class=""success"">&#128269; Testēt SQL savienojumu</button>
            <button onclick=""triggerSqlSync()"" class=""secondary"">&#9889; Sinhronizēt SQL tagad</button>
            <button onclick=""saveSqlConfig()"" style=""background: #2563eb;"">&#128190; Saglabāt iestatījumus</button>
          </div>
        </div>

        <div class=""json-result"" id=""sqlResult"">SQL diagnostikas konsoles ziņojumi parādīsies šeit...</div>
      </div>
    </div>
  </div>

  <!-- TAB 3: Karšu Testēšana & PDS (Cards & 18 Properties) -->
  <div class=""tab-pane"" id=""pane-cards"">
    <div class=""grid-cards"">
      <!-- Card Query Card -->
      <div class=""card"">
        <h2><span>&#128065; Nolasīt Karti &amp; Bilances Operācijas</span></h2>
        <div class=""field-row"">
          <label>Kartes numurs vai svītrkods:</label>
          <div style=""display: flex; gap: 8px;"">
            <input type=""text"" id=""qryCardNum"" placeholder=""piem., 999996 vai 555560"" style=""flex: 1;"" />
            <button onclick=""queryCard()"">&#128065; Nolasīt datus</button>
          </div>
        </div>
        <div class=""field-row"">
          <label>Ātrās bilances operācijas (EUR):</label>
          <div style=""display: flex; gap: 8px; flex-wrap: wrap;"">
            <input type=""number"" step=""0.01"" id=""opAmount"" placeholder=""EUR"" style=""width: 110px;"" />
            <button onclick=""doCardBalance('deposit')"" class=""success"">+ Iemaksa</button>
            <button onclick=""doCardBalance('charge')"" class=""danger"">- Noņemšana</button>
            <button onclick=""doCardBlock()"" class=""warning"">Bloķēt / Atbloķēt</button>
          </div>
        </div>
        <div class=""json-result"" id=""queryResult"">Kartes informācija un CardServ atbilde parādīsies šeit...</div>
      </div>

      <!-- Instructions & CardServ Info -->
      <div class=""card"">
        <h2><span>&#8505;&#65039; UCS CardServ PDS Integrācija</span></h2>
        <p style=""font-size: 0.85rem; color: var(--text-muted); line-height: 1.6;"">
          Šeit varat veikt reāllaika pieprasījumus pret UCS CardServ servisu caur TCP 3052 portu.
          Tiek atbalstīti visi 18 PCards rekvizīti (Vārds, Dzimums, Atlaide, Bonuss, Derīguma termiņš, Tālruņi, E-pasts, Komentārs).
        </p>
        <div style=""margin-top: 14px;"">
          <button onclick=""clearUpsertForm()"" class=""secondary"">&#129529; Notīrīt formu jaunai kartei</button>
        </div>
      </div>
    </div>

    <!-- Create/Update 18 Fields Card -->
    <div class=""card"" style=""margin-bottom: 24px;"">
      <h2>
        <span>&#9997; Izveidot vai Labot Karti (Visi 18 UCS PCards Rekvizīti)</span>
        <span style=""font-size: 0.75rem; color: var(--text-muted); font-weight: normal;"">card.udb &bull; CARD_DB_LAUKU_APRAKSTS</span>
      </h2>

      <!-- Group 1: Pamatinformācija -->
      <div class=""form-group-box"">
        <h3>1. Identifikācija un Grupa</h3>
        <div class=""form-grid-3"">
          <div class=""field-row"">
            <label>1. CARD * (Kartes numurs / Svītrkods)</label>
            <input type=""text"" id=""upCardNum"" placeholder=""piem., 999996"" />
          </div>
          <div class=""field-row"">
            <label>2. NAME (Klienta vārds un uzvārds)</label>
            <input type=""text"" id=""upName"" placeholder=""Jānis Bērziņš"" />
          </div>
          <div class=""field-row"">
            <label>3. FOLDER (Mape / Hierarhija) *</label>
            <select id=""upFolder"">
              <option value=""0"">&#128193; 0 &mdash; [Saknes mape / Root]</option>
            </select>
          </div>
          <div class=""field-row"">
            <label>4. FEMALE / Gender (Dzimums)</label>
            <select id=""upFemale"">
              <option value=""-1"">Nav norādīts / Not specified</option>
              <option value=""0"">Vīrietis / Male</option>
              <option value=""1"">Sieviete / Female</option>
            </select>
          </div>
          <div class=""field-row"">
            <label>5. PAYLIMIT (Mēneša limits, EUR)</label>
            <input type=""number"" step=""0.01"" id=""upPayLimit"" placeholder=""0.00"" />
          </div>
        </div>
      </div>

      <!-- Group 2: Termiņi -->
      <div class=""form-group-box"">
        <h3>2. Termiņi un Dzimšanas Diena</h3>
        <div class=""form-grid-3"">
          <div class=""field-row"">
            <label>6. STARTDATE (Izsniegšanas datums)</label>
            <input type=""text"" id=""upStartDate"" placeholder=""dd.MM.yyyy"" onchange=""calculateStopDate()"" />
          </div>
          <div class=""field-row"">
            <label>7. Derīguma termiņa izvēle (Preset)</label>
            <select id=""upValidityPreset"" onchange=""calculateStopDate()"">
              <option value=""1_month"">1 mēnesis</option>
              <option value=""3_months"">3 mēneši</option>
              <option value=""6_months"">6 mēneši</option>
              <option value=""1_year"" selected>1 gads (Standarts)</option>
              <option value=""2_years"">2 gadi</option>
              <option value=""3_years"">3 gadi</option>
              <option value=""5_years"">5 gadi</option>
              <option value=""10_years"">10 gadi</option>
              <option value=""no_expire"">Bez termiņa (31.12.2099)</option>
              <option value=""custom"">Pielāgots (Manuāli)</option>
            </select>
          </div>
          <div class=""field-row"">
            <label>8. STOPDATE (Derīguma beigu datums) *</label>
            <input type=""text"" id=""upStopDate"" placeholder=""dd.MM.yyyy"" />
          </div>
          <div class=""field-row"">
            <label>9. BIRTHDAY (Dzimšanas diena)</label>
            <input type=""text"" id=""upBirthday"" placeholder=""dd.MM.yyyy"" />
          </div>
        </div>
      </div>

      <!-- Group 3: Finanses un Atlaides -->
      <div class=""form-group-box"">
        <h3>3. Finanses, Atlaides un Bonusi</h3>
        <div class=""form-grid-3"">
          <div class=""field-row"">
            <label>10. DISCOUNTNO (Atlaides kods)</label>
            <input type=""number"" id=""upDiscount"" placeholder=""0"" value=""0"" />
          </div>
          <div class=""field-row"">
            <label>11. BONUSNO (Bonusa kods)</label>
            <input type=""number"" id=""upBonus"" placeholder=""0"" value=""0"" />
          </div>
          <div class=""field-row"">
            <label>12. RESTSUM (Depozīts / Atlikums, EUR)</label>
            <input type=""number"" step=""0.01"" id=""upDeposit"" placeholder=""0.00"" />
          </div>
        </div>
      </div>

      <!-- Group 4: Kontakti un Piezīmes -->
      <div class=""form-group-box"">
        <h3>4. Kontakti un Piezīmes</h3>
        <div class=""form-grid-3"">
          <div class=""field-row"">
            <label>13. TEL1 (Primārais tālrunis)</label>
            <input type=""text"" id=""upTel1"" placeholder=""+371 20000000"" />
          </div>
          <div class=""field-row"">
            <label>14. TEL2 (Sekundārais tālrunis)</label>
            <input type=""text"" id=""upTel2"" placeholder="""" />
          </div>
          <div class=""field-row"">
            <label>15. EMAIL (E-pasta adrese)</label>
            <input type=""email"" id=""upEmail"" placeholder=""vards@piemers.lv"" />
          </div>
          <div class=""field-row"">
            <label>16. ADDRESS (Adrese)</label>
            <input type=""text"" id=""upAddress"" placeholder=""Rīga, Brīvības iela"" />
          </div>
          <div class=""field-row"">
            <label>17. EXT_INFO / COMMENT (Piezīmes)</label>
            <input type=""text"" id=""upComment"" placeholder=""VIP klients, auto numurs utt."" />
          </div>
          <div class=""field-row"">
            <label>18. LOCKED (Bloķēšanas statuss)</label>
            <select id=""upLocked"">
              <option value=""0"">Aktīva (Nav bloķēta)</option>
              <option value=""1"">Bloķēta (Locked)</option>
            </select>
          </div>
          <div class=""field-row"">
            <label>Bloķēšanas iemesls (Why Locked)</label>
            <input type=""text"" id=""upWhyLocked"" placeholder="""" />
          </div>
          <div class=""field-row"">
            <label>SEIZE (Aizturēt kases terminālī)</label>
            <select id=""upSeize"">
              <option value=""0"">0 &mdash; Nē</option>
              <option value=""1"">1 &mdash; Jā</option>
            </select>
          </div>
          <div class=""field-row"">
            <label>UNPAY (Atļaut apmaksu)</label>
            <select id=""upUnpay"">
              <option value=""0"">0 &mdash; Jā</option>
              <option value=""1"">1 &mdash; Nē</option>
            </select>
          </div>
        </div>
      </div>

      <div style=""display: flex; gap: 10px; margin-top: 14px; flex-wrap: wrap;"">
        <button onclick=""saveCard()"" class=""success"" style=""padding: 10px 20px; font-size: 0.95rem;"">&#128190; Saglabāt Karti CardServ</button>
        <button onclick=""clearUpsertForm()"" class=""secondary"">&#129529; Notīrīt Formu</button>
      </div>
      <div class=""json-result"" id=""upsertResult"" style=""display:none;""></div>
    </div>
  </div>

  <!-- TAB 4: Žurnālu Skatīšanās (Live Logs Console) -->
  <div class=""tab-pane"" id=""pane-logs"">
    <div class=""logs-toolbar"">
      <div class=""filter-group"">
        <input type=""text"" id=""logSearch"" placeholder=""🔍 Meklēt žurnālā..."" oninput=""filterLogs()"" style=""width: 220px;"" />
        <button class=""filter-btn active"" id=""fltAll"" onclick=""setLogFilter('ALL')"">Visi</button>
        <button class=""filter-btn"" id=""fltInfo"" onclick=""setLogFilter('INFO')"">INFO</button>
        <button class=""filter-btn"" id=""fltWarn"" onclick=""setLogFilter('WARN')"">WARN</button>
        <button class=""filter-btn"" id=""fltError"" onclick=""setLogFilter('ERROR')"">ERROR</button>
        <button class=""filter-btn"" id=""fltDebug"" onclick=""setLogFilter('DEBUG')"">DEBUG</button>
      </div>
      <div style=""display: flex; gap: 8px; align-items: center; flex-wrap: wrap;"">
        <label style=""font-size: 0.8rem; color: var(--text-muted); display: flex; align-items: center; gap: 6px; cursor: pointer;"">
          <input type=""checkbox"" id=""chkAutoScroll"" checked /> Auto-ritināt
        </label>
        <label style=""font-size: 0.8rem; color: var(--text-muted); margin-left: 6px;"">Servisa Log Līmenis:</label>
        <select id=""selLogLevel"" onchange=""changeLogLevel(this.value)"" style=""font-size: 0.8rem; padding: 4px 8px;"">
          <option value=""DEBUG"">DEBUG</option>
          <option value=""INFO"" selected>INFO</option>
          <option value=""WARN"">WARN</option>
          <option value=""ERROR"">ERROR</option>
        </select>
        <button onclick=""fetchLogs()"" class=""secondary"" style=""padding: 6px 10px;"">&#128259; Atsvaidzināt</button>
        <button onclick=""clearLogView()"" class=""secondary"" style=""padding: 6px 10px;"">&#129529; Notīrīt</button>
        <button onclick=""downloadLogs()"" class=""secondary"" style=""padding: 6px 10px;"">&#128190; Lejupielādēt</button>
      </div>
    </div>
    <div class=""full-log-viewer"" id=""logView"">Ielādē servisa žurnālu...</div>
  </div>

  <!-- Toast Notification -->
  <div id=""toast"" class=""toast""></div>

<script>
  let rawLogs = [];
  let activeLogFilter = 'ALL';
  let allFolders = [];
  let currentStatus = {};
  let isConfigLoaded = false;
  let isConfigDirty = false;

  // Tab switching logic with smooth transition
  function switchTab(tabId) {
    document.querySelectorAll('.tab-btn').forEach(btn => btn.classList.remove('active'));
    document.querySelectorAll('.tab-pane').forEach(pane => pane.classList.remove('active'));
    
    const activeBtn = document.getElementById('btn-tab-' + tabId);
    const activePane = document.getElementById('pane-' + tabId);
    if (activeBtn) activeBtn.classList.add('active');
    if (activePane) activePane.classList.add('active');

    if (tabId === 'logs') {
      const viewer = document.getElementById('logView');
      if (viewer && document.getElementById('chkAutoScroll').checked) {
        viewer.scrollTop = viewer.scrollHeight;
      }
    }
  }

  // Toast notification
  function showToast(msg, isError) {
    const t = document.getElementById('toast');
    t.innerText = msg;
    t.style.borderColor = isError ? 'var(--danger)' : 'var(--accent)';
    t.style.display = 'block';
    setTimeout(() => { t.style.display = 'none'; }, 3500);
  }

  // Theme Management
  function initTheme() {
    const saved = localStorage.getItem('webrep_theme') || 'light';
    document.documentElement.setAttribute('data-theme', saved);
    updateThemeBtn(saved);
  }
  function toggleTheme() {
    const cur = document.documentElement.getAttribute('data-theme') === 'light' ? 'dark' : 'light';
    document.documentElement.setAttribute('data-theme', cur);
    localStorage.setItem('webrep_theme', cur);
    updateThemeBtn(cur);
  }
  function updateThemeBtn(th) {
    const btn = document.getElementById('btnTheme');
    if (btn) btn.innerHTML = th === 'light' ? '&#127769; Tumšais režīms' : '&#9728;&#65039; Gaišais režīms';
  }

  function escHtml(v) {
    return String(v === undefined || v === null ? '' : v)
      .replace(/&/g, '&amp;')
      .replace(/</g, '&lt;')
      .replace(/>/g, '&gt;')
      .replace(/""/g, '&quot;')
      .replace(/'/g, '&#39;');
  }

  // Date helper functions
  function pad2(n) { return n < 10 ? '0' + n : '' + n; }
  function formatDateDMY(d) {
    return pad2(d.getDate()) + '.' + pad2(d.getMonth() + 1) + '.' + d.getFullYear();
  }
  function parseDateDMY(s) {
    if (!s) return new Date();
    const parts = s.split('.');
    if (parts.length === 3) {
      const day = parseInt(parts[0], 10);
      const mon = parseInt(parts[1], 10) - 1;
      const yr = parseInt(parts[2], 10);
      const dt = new Date(yr, mon, day);
      if (!isNaN(dt.getTime())) return dt;
    }
    return new Date();
  }

  function calculateStopDate() {
    const preset = document.getElementById('upValidityPreset').value;
    if (preset === 'custom') return;
    if (preset === 'no_expire') {
      document.getElementById('upStopDate').value = '31.12.2099';
      return;
    }
    const startStr = document.getElementById('upStartDate').value.trim();
    const baseDt = parseDateDMY(startStr);
    let stopDt = new Date(baseDt.getTime());
    if (preset === '1_month') stopDt.setMonth(stopDt.getMonth() + 1);
    else if (preset === '3_months') stopDt.setMonth(stopDt.getMonth() + 3);
    else if (preset === '6_months') stopDt.setMonth(stopDt.getMonth() + 6);
    else if (preset === '1_year') stopDt.setFullYear(stopDt.getFullYear() + 1);
    else if (preset === '2_years') stopDt.setFullYear(stopDt.getFullYear() + 2);
    else if (preset === '3_years') stopDt.setFullYear(stopDt.getFullYear() + 3);
    else if (preset === '5_years') stopDt.setFullYear(stopDt.getFullYear() + 5);
    else if (preset === '10_years') stopDt.setFullYear(stopDt.getFullYear() + 10);
    document.getElementById('upStopDate').value = formatDateDMY(stopDt);
  }

  // Load Folders & Status
  async function loadFolders() {
    try {
      const res = await fetch('/api/folders');
      const data = await res.json();
      allFolders = data.folders || [];
      const sel = document.getElementById('upFolder');
      sel.innerHTML = '<option value=""0"">&#128193; 0 &mdash; [Saknes mape / Root]</option>';
      allFolders.sort((a, b) => (a.fullPath || a.name || '').localeCompare(b.fullPath || b.name || ''));
      for (const f of allFolders) {
        const opt = document.createElement('option');
        opt.value = f.id;
        const icon = f.deleted ? '&#10060; ' : '&#128193; ';
        opt.innerHTML = icon + escHtml(f.id) + ' &mdash; ' + escHtml(f.fullPath || f.name);
        sel.appendChild(opt);
      }
    } catch (e) {
      console.error('Neizdevās ielādēt mapes', e);
    }
  }

  async function loadStatus() {
    try {
      const res = await fetch('/api/status');
      const data = await res.json();
      currentStatus = data;
      document.getElementById('verBadge').innerText = data.version;
      document.getElementById('txtRestId').innerText = data.restaurant_id;
      document.getElementById('txtCardServ').innerText = data.cardserv_host + ':' + data.cardserv_port;
      document.getElementById('txtWebEndpoint').innerText = data.web_sync_url;
      if (document.getElementById('txtSqlPushUrl')) {
        document.getElementById('txtSqlPushUrl').innerText = data.sql_push_url || '-';
      }
      if (document.getElementById('cfgSqlPushUrlDisplay')) {
        document.getElementById('cfgSqlPushUrlDisplay').innerText = data.sql_push_url || '-';
      }
      document.getElementById('selLang').value = data.language || 'lv';
      document.getElementById('selLogLevel').value = data.log_level || 'INFO';
      document.getElementById('lastUpdated').innerText = 'Server Time: ' + data.server_time;

      if (data.last_summary) {
        const cCount = data.last_summary.accounts || data.last_summary.total_accounts || 0;
        const fCount = data.last_summary.folders || data.last_summary.total_folders || 0;
        const tCount = data.last_summary.transactions || data.last_summary.total_transactions || 0;
        const lSync = data.last_summary.timestamp || data.last_summary.sync_completed_at || '-';
        document.getElementById('txtCardCount').innerText = Number(cCount).toLocaleString('lv-LV');
        document.getElementById('txtFolderCount').innerText = Number(fCount).toLocaleString('lv-LV');
        document.getElementById('txtTxCount').innerText = Number(tCount).toLocaleString('lv-LV');
        document.getElementById('txtLastSync').innerText = lSync;
      }

      // SQL status updates
      document.getElementById('txtSqlServer').innerText = data.sql_server || '(local)';
      document.getElementById('txtSqlDb').innerText = data.sql_database || 'rk7';
      document.getElementById('txtSqlAuth').innerText = data.sql_auth_type === 'windows' ? 'Windows Trusted' : ('SQL Lietotājs (' + (data.sql_user || 'sa') + ')');
      document.getElementById('txtLastSqlSync').innerText = data.last_sql_sync || '-';
      document.getElementById('txtSqlInterval').innerText = data.sql_sync_interval_minutes || 5;
      document.getElementById('txtSqlMode').innerText = data.sql_sync_mode || 'incremental';
      document.getElementById('txtSqlSyncStatus').innerText = data.sql_enabled ? 'Iespējota' : 'Atslēgta';

      // Prefill SQL config tab only on initial load or if user hasn't edited
      if (document.getElementById('cfgSqlServer') && (!isConfigLoaded || !isConfigDirty)) {
        document.getElementById('cfgSqlServer').value = data.sql_server || '(local)';
        if (!isConfigDirty) {
          const activeDb = data.sql_database || 'Rk7_jurmala_new';
          document.getElementById('cfgSqlDb').value = activeDb;
          const sel = document.getElementById('cfgSqlDbSelect');
          if (sel) {
            let hasOpt = false;
            for (let i = 0; i < sel.options.length; i++) {
              if (sel.options[i].value.toLowerCase() === activeDb.toLowerCase()) {
                sel.selectedIndex = i;
                hasOpt = true;
                break;
              }
            }
            if (!hasOpt && activeDb) {
              const opt = document.createElement('option');
              opt.value = activeDb;
              opt.innerText = activeDb;
              opt.selected = true;
              sel.appendChild(opt);
            }
          }
          updateActiveDbChip(activeDb);
        }
        if (data.sql_auth_type === 'windows') {
          document.getElementById('rbSqlWin').checked = true;
        } else {
          document.getElementById('rbSqlSql').checked = true;
        }
        toggleSqlAuthFields();
        document.getElementById('cfgSqlUser').value = data.sql_user || 'sa';
        document.getElementById('cfgSqlInterval').value = data.sql_sync_interval_minutes || 5;
        document.getElementById('cfgSqlMode').value = data.sql_sync_mode || 'incremental';
        document.getElementById('cfgSqlEnabled').checked = Boolean(data.sql_enabled);
        isConfigLoaded = true;
      }

      const pill = document.getElementById('sqlPill');
      const tabBadge = document.getElementById('tabSqlBadge');
      if (pill) {
        pill.className = data.sql_enabled ? 'badge success' : 'badge warning';
        pill.innerText = data.sql_enabled ? 'SQL Aktīvs' : 'SQL Neaktīvs';
      }
      if (tabBadge) {
        tabBadge.className = data.sql_enabled ? 'tab-badge' : 'tab-badge warning';
        tabBadge.innerText = data.sql_enabled ? 'Aktīvs' : 'Atslēgts';
      }
    } catch (e) {
      console.error(e);
    }
  }

  function markConfigDirty() {
    isConfigDirty = true;
  }

  function toggleSqlAuthFields() {
    const isWin = document.getElementById('rbSqlWin').checked;
    document.getElementById('rowSqlUser').style.opacity = isWin ? '0.4' : '1';
    document.getElementById('rowSqlPass').style.opacity = isWin ? '0.4' : '1';
    document.getElementById('cfgSqlUser').disabled = isWin;
    document.getElementById('cfgSqlPassword').disabled = isWin;
  }

  function onDbSelectChanged(val) {
    if (val) {
      document.getElementById('cfgSqlDb').value = val;
      markConfigDirty();
      updateActiveDbChip(val);
      showToast('✓ Izvēlēta datubāze: ' + val, false);
    }
  }

  function selectDbChip(dbName) {
    document.getElementById('cfgSqlDb').value = dbName;
    const sel = document.getElementById('cfgSqlDbSelect');
    if (sel) {
      sel.value = dbName;
    }
    markConfigDirty();
    updateActiveDbChip(dbName);
    showToast('✓ Izvēlēta datubāze: ' + dbName, false);
  }

  function updateActiveDbChip(activeDb) {
    document.querySelectorAll('.db-chip').forEach(el => {
      if (el.dataset.db && el.dataset.db.toLowerCase() === (activeDb || '').toLowerCase()) {
        el.classList.add('active');
      } else {
        el.classList.remove('active');
      }
    });
  }

  async function testSqlConnection() {
    const resEl = document.getElementById('sqlResult');
    const srv = currentStatus.sql_server || '(local)';
    resEl.innerText = 'Pārbauda SQL savienojumu ar ' + srv + '...';
    try {
      const res = await fetch('/api/sql/test');
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      if (data.ok) {
        showToast('✓ SQL savienojums veiksmīgs! Datubāze: ' + (data.database || ''), false);
      } else {
        showToast('✕ SQL kļūda: ' + (data.error || 'Nav savienojuma'), true);
      }
    } catch (e) {
      resEl.innerText = 'Kļūda: ' + e;
      showToast('Kļūda pārbaudot SQL', true);
    }
  }

  async function triggerSqlSync() {
    const resEl = document.getElementById('sqlResult');
    resEl.innerText = 'Palaiž r_keeper 7 MS SQL sinhronizāciju...';
    try {
      const res = await fetch('/api/sql/sync', { method: 'POST' });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      showToast('⚡ SQL sinhronizācija palaista!', false);
      setTimeout(fetchLogs, 2000);
      setTimeout(loadStatus, 3500);
    } catch (e) {
      resEl.innerText = 'Kļūda: ' + e;
      showToast('Kļūda palaižot SQL sinhronizāciju', true);
    }
  }

  async function scanSqlDatabases() {
    const resEl = document.getElementById('sqlResult');
    const btn = document.getElementById('btnScanDb');
    btn.innerText = '⏳ Skenē...';
    resEl.innerText = 'Skenē vietējās MS SQL datubāzes...';
    try {
      const res = await fetch('/api/sql/databases');
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      btn.innerText = '🔍 Skenēt DB';

      if (data.ok && data.databases && data.databases.length > 0) {
        const sel = document.getElementById('cfgSqlDbSelect');
        sel.innerHTML = '<option value="""">-- Izvēlieties datubāzi (' + data.databases.length + ') --</option>';
        const chipsList = document.getElementById('dbChipsList');
        if (chipsList) chipsList.innerHTML = '';

        for (const dbName of data.databases) {
          const opt = document.createElement('option');
          opt.value = dbName;
          opt.innerText = dbName;
          sel.appendChild(opt);

          if (chipsList) {
            const chip = document.createElement('button');
            chip.type = 'button';
            chip.className = 'db-chip';
            chip.dataset.db = dbName;
            chip.innerText = '🗄\uFE0F ' + dbName;
            chip.onclick = () => selectDbChip(dbName);
            chipsList.appendChild(chip);
          }
        }

        const currentVal = document.getElementById('cfgSqlDb').value.trim();
        const best = data.databases.find(d => d.toLowerCase() === currentVal.toLowerCase()) 
                  || data.databases.find(d => d.toLowerCase().includes('rk7')) 
                  || data.databases[0];
        sel.value = best;
        document.getElementById('cfgSqlDb').value = best;
        updateActiveDbChip(best);
        markConfigDirty();
        showToast('✓ Atrastas ' + data.databases.length + ' datubāzes! Izvēlēta: ' + best, false);
      } else {
        showToast('Nav atrastas lietotāja datubāzes vai piekļuve liegta', true);
      }
    } catch (e) {
      btn.innerText = '🔍 Skenēt DB';
      resEl.innerText = 'Kļūda: ' + e;
      showToast('Kļūda skenējot DB: ' + e, true);
    }
  }

  async function saveSqlConfig() {
    const payload = {
      sql_enabled: document.getElementById('cfgSqlEnabled').checked,
      sql_server: document.getElementById('cfgSqlServer').value.trim(),
      sql_database: document.getElementById('cfgSqlDb').value.trim(),
      sql_auth_type: document.getElementById('rbSqlWin').checked ? 'windows' : 'sql',
      sql_user: document.getElementById('cfgSqlUser').value.trim(),
      sql_password: document.getElementById('cfgSqlPassword').value.trim(),
      sql_sync_interval_minutes: parseInt(document.getElementById('cfgSqlInterval').value, 10) || 5,
      sql_sync_mode: document.getElementById('cfgSqlMode').value
    };
    try {
      const res = await fetch('/api/sql/config', { method: 'POST', body: JSON.stringify(payload) });
      const data = await res.json();
      document.getElementById('sqlResult').innerText = JSON.stringify(data, null, 2);
      isConfigDirty = false;
      showToast('💾 SQL konfigurācija veiksmīgi saglabāta!', false);
      loadStatus();
    } catch (e) {
      showToast('Kļūda saglabājot SQL iestatījumus: ' + e, true);
    }
  }

  // Logs Viewer with Filtering & Colorization
  async function fetchLogs() {
    try {
      const res = await fetch('/api/logs');
      const data = await res.json();
      rawLogs = data.logs || [];
      renderLogs();
    } catch (e) {
      console.error(e);
    }
  }

  function setLogFilter(lvl) {
    activeLogFilter = lvl;
    document.querySelectorAll('.filter-btn').forEach(b => b.classList.remove('active'));
    const bId = lvl === 'ALL' ? 'fltAll' : (lvl === 'INFO' ? 'fltInfo' : (lvl === 'WARN' ? 'fltWarn' : (lvl === 'ERROR' ? 'fltError' : 'fltDebug')));
    const btn = document.getElementById(bId);
    if (btn) btn.classList.add('active');
    renderLogs();
  }

  function filterLogs() {
    renderLogs();
  }

  function renderLogs() {
    const q = (document.getElementById('logSearch').value || '').toLowerCase();
    const viewer = document.getElementById('logView');
    
    let filtered = rawLogs.filter(line => {
      if (!line) return false;
      if (activeLogFilter !== 'ALL' && !line.includes('[' + activeLogFilter + ']')) return false;
      if (q && !line.toLowerCase().includes(q)) return false;
      return true;
    });

    viewer.innerText = filtered.join('\n');
    if (document.getElementById('chkAutoScroll').checked) {
      viewer.scrollTop = viewer.scrollHeight;
    }
  }

  function clearLogView() {
    document.getElementById('logView').innerText = '';
  }

  function downloadLogs() {
    const text = rawLogs.join('\n');
    const blob = new Blob([text], { type: 'text/plain;charset=utf-8' });
    const url = URL.createObjectURL(blob);
    const a = document.createElement('a');
    a.href = url;
    a.download = 'WebRepSync_' + new Date().toISOString().replace(/[:.]/g, '-') + '.log';
    a.click();
    URL.revokeObjectURL(url);
  }

  async function triggerSync() {
    try {
      await fetch('/api/trigger-sync', { method: 'POST' });
      showToast('⚡ Pilnā sinhronizācija palaista!', false);
      setTimeout(fetchLogs, 2000);
      setTimeout(loadStatus, 4000);
    } catch (e) { showToast('Kļūda: ' + e, true); }
  }

  async function changeLang(val) {
    await fetch('/api/set-language', { method: 'POST', body: JSON.stringify({ language: val }) });
    loadStatus();
    showToast('Valoda nomainīta', false);
  }

  async function changeLogLevel(val) {
    await fetch('/api/set-loglevel', { method: 'POST', body: JSON.stringify({ log_level: val }) });
    showToast('Log līmenis iestatīts uz ' + val, false);
    fetchLogs();
  }

  async function testWebEndpoints() {
    const panel = document.getElementById('webEndpointsPanel');
    const badge = document.getElementById('webEndpointsBadge');
    const quickBadge = document.getElementById('webQuickBadge');
    const statusText = document.getElementById('webEndpointsStatusText');
    const listEl = document.getElementById('webEndpointsList');
    const btn = document.getElementById('btnTestWeb');

    if (panel) panel.style.display = 'block';
    if (badge) {
      badge.className = 'badge warning';
      badge.innerText = 'Pārbauda...';
    }
    if (statusText) statusText.innerText = 'Veic HTTP pieprasījumus uz mākoņa serveri un pārbauda atbildes...';
    if (listEl) {
      listEl.innerHTML = '<div style=""padding: 10px; text-align: center; color: var(--text-muted); font-size: 0.82rem;"">&#9203; Pārbauda savienojumu ar mākoņa serveri...</div>';
    }
    if (btn) btn.disabled = true;

    try {
      const res = await fetch('/api/web/test-endpoints');
      const data = await res.json();
      if (btn) btn.disabled = false;

      if (!data || !data.endpoints) {
        if (statusText) statusText.innerText = 'Kļūda saņemot pārbaudes datus no servisa.';
        if (badge) { badge.className = 'badge danger'; badge.innerText = 'Kļūda'; }
        return;
      }

      const allOk = data.success_count === data.total_tested;
      const someOk = data.success_count > 0;

      if (badge) {
        badge.className = allOk ? 'badge success' : (someOk ? 'badge warning' : 'badge danger');
        badge.innerText = allOk ? '✓ Visi atbild (' + data.success_count + '/' + data.total_tested + ')' : (someOk ? 'Daļēji (' + data.success_count + '/' + data.total_tested + ')' : '✕ Neveiksmīgi (0/' + data.total_tested + ')');
      }

      if (quickBadge) {
        quickBadge.style.display = 'inline-block';
        quickBadge.className = allOk ? 'badge success' : (someOk ? 'badge warning' : 'badge danger');
        quickBadge.innerText = allOk ? 'Atbild (200 OK)' : (someOk ? 'Daļēji atbild' : 'Nav atbildes');
      }

      if (statusText) {
        statusText.innerHTML = 'Pārbaudīts: <strong>' + escHtml(data.tested_at) + '</strong> &bull; Serveris: <span style=""font-family: monospace;"">' + escHtml(data.base_url) + '</span> &bull; Veiksmīgi: <strong style=""color:' + (allOk ? 'var(--success)' : (someOk ? 'var(--warning)' : 'var(--danger)')) + ';"">' + escHtml(data.success_count) + ' no ' + escHtml(data.total_tested) + '</strong>';
      }

      let html = '';
      data.endpoints.forEach(ep => {
        const isOk = Boolean(ep.ok);
        const statusColor = isOk ? 'var(--success)' : 'var(--danger)';
        const statusBg = isOk ? 'var(--success-bg)' : 'var(--danger-bg)';
        const badgeBorder = isOk ? 'var(--success)' : 'var(--danger)';
        const codeText = ep.status_code > 0 ? (ep.status_code + ' ' + ep.status_text) : ep.status_text;

        html += '<div style=""background: var(--bg-card); border: 1px solid var(--border-color); border-left: 4px solid ' + statusColor + '; padding: 9px 12px; border-radius: 6px;"">';
        html += '  <div style=""display: flex; justify-content: space-between; align-items: center; flex-wrap: wrap; gap: 6px;"">';
        html += '    <div style=""font-weight: 700; font-size: 0.84rem; color: var(--text-primary); display: flex; align-items: center; gap: 6px;"">';
        html += '      <span>' + (isOk ? '✅' : '❌') + '</span> ' + escHtml(ep.name);
        html += '      <span style=""font-size: 0.72rem; padding: 1px 6px; border-radius: 4px; background: rgba(59,130,246,0.15); color: var(--accent); font-family: monospace;"">' + escHtml(ep.method) + '</span>';
        html += '    </div>';
        html += '    <div style=""display: flex; align-items: center; gap: 8px;"">';
        if (ep.latency_ms !== undefined) {
          html += '      <span style=""font-size: 0.75rem; color: var(--text-muted); font-family: monospace;"">&#9889; ' + escHtml(ep.latency_ms) + ' ms</span>';
        }
        html += '      <span style=""font-size: 0.75rem; font-weight: 700; padding: 2px 8px; border-radius: 4px; background: ' + statusBg + '; color: ' + statusColor + '; border: 1px solid ' + badgeBorder + ';"">' + escHtml(codeText) + '</span>';
        html += '    </div>';
        html += '  </div>';
        html += '  <div style=""font-family: monospace; font-size: 0.76rem; color: var(--text-muted); margin-top: 3px; word-break: break-all;"">' + escHtml(ep.url) + '</div>';
        if (ep.details) {
          html += '  <div style=""font-size: 0.76rem; color: var(--text-secondary); margin-top: 4px; background: var(--input-bg); padding: 4px 8px; border-radius: 4px; border: 1px solid var(--input-border); overflow-x: auto; white-space: pre-wrap; word-break: break-all; max-height: 80px;"">' + escHtml(ep.details) + '</div>';
        }
        if (ep.url && ep.url.includes('/rk7-sync/push-data')) {
          const sqlB = document.getElementById('sqlQuickBadge');
          const cfgB = document.getElementById('cfgSqlPushBadge');
          const txt = isOk ? 'Atbild (' + (ep.status_code || 200) + ' OK)' : 'Nav atbildes';
          const cls = isOk ? 'badge success' : 'badge danger';
          if (sqlB) { sqlB.style.display = 'inline-block'; sqlB.className = cls; sqlB.innerText = txt; }
          if (cfgB) { cfgB.style.display = 'inline-block'; cfgB.className = cls; cfgB.innerText = txt; }
        }
        html += '</div>';
      });

      if (listEl) listEl.innerHTML = html;
      showToast(allOk ? '✓ Visi mākoņa web galapunkti atbild!' : (someOk ? '⚠\uFE0F Daļa mākoņa galapunktu atbild' : '✕ Mākoņa web galapunkti nav sasniedzami'), !someOk);
    } catch (err) {
      if (btn) btn.disabled = false;
      if (statusText) statusText.innerText = 'Kļūda pārbaudot tīmekļa galapunktus: ' + err;
      if (badge) { badge.className = 'badge danger'; badge.innerText = 'Kļūda'; }
      if (listEl) listEl.innerHTML = '<div style=""color: var(--danger); padding: 8px;"">Savienojuma kļūda: ' + escHtml(err) + '</div>';
      showToast('Kļūda pārbaudot web galapunktus: ' + err, true);
    }
  }

  async function testSqlPushEndpoint() {
    const badge = document.getElementById('sqlQuickBadge');
    const cfgBadge = document.getElementById('cfgSqlPushBadge');
    const btn = document.getElementById('btnTestSqlPush');
    const btnCfg = document.getElementById('btnTestSqlPushCfg');
    if (btn) btn.disabled = true;
    if (btnCfg) btnCfg.disabled = true;
    if (badge) {
      badge.style.display = 'inline-block';
      badge.className = 'badge warning';
      badge.innerText = 'Pārbauda...';
    }
    if (cfgBadge) {
      cfgBadge.style.display = 'inline-block';
      cfgBadge.className = 'badge warning';
      cfgBadge.innerText = 'Pārbauda...';
    }
    try {
      const res = await fetch('/api/web/test-endpoints');
      const data = await res.json();
      if (btn) btn.disabled = false;
      if (btnCfg) btnCfg.disabled = false;
      const sqlEp = data && data.endpoints ? data.endpoints.find(e => (e.name && e.name.includes('SQL Push')) || (e.url && e.url.includes('/rk7-sync/push-data'))) : null;
      if (sqlEp && sqlEp.ok) {
        const txt = 'Atbild (' + (sqlEp.status_code || 200) + ' OK)';
        if (badge) { badge.className = 'badge success'; badge.innerText = txt; }
        if (cfgBadge) { cfgBadge.className = 'badge success'; cfgBadge.innerText = txt; }
        showToast('✓ Mākoņa SQL Push API ir pieejams un atbild (' + (sqlEp.latency_ms || 0) + ' ms)!', false);
      } else {
        const errTxt = sqlEp ? (sqlEp.status_text || 'Nav atbildes') : 'Nav atbildes';
        if (badge) { badge.className = 'badge danger'; badge.innerText = errTxt; }
        if (cfgBadge) { cfgBadge.className = 'badge danger'; cfgBadge.innerText = errTxt; }
        showToast('✕ Mākoņa SQL Push API nav sasniedzams: ' + errTxt, true);
      }
    } catch (e) {
      if (btn) btn.disabled = false;
      if (btnCfg) btnCfg.disabled = false;
      if (badge) { badge.className = 'badge danger'; badge.innerText = 'Kļūda'; }
      if (cfgBadge) { cfgBadge.className = 'badge danger'; cfgBadge.innerText = 'Kļūda'; }
      showToast('Kļūda pārbaudot SQL Push API: ' + e, true);
    }
  }

  async function testWorkerStatus() {
    const resEl = document.getElementById('queryResult');
    resEl.innerText = 'Pārbauda savienojumu ar CardServ socket...';
    try {
      const res = await fetch('/api/test-worker', { method: 'POST', body: JSON.stringify({ action: 'status' }) });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      showToast(data.ok ? '✓ CardServ Socket savienots!' : '✕ CardServ nav sasniedzams', !data.ok);
    } catch (e) { resEl.innerText = 'Kļūda: ' + e; }
  }

  async function queryCard() {
    const num = document.getElementById('qryCardNum').value.trim();
    if (!num) return alert('Ievadiet kartes numuru');
    const resEl = document.getElementById('queryResult');
    resEl.innerText = 'Nolasa kartes datus no CardServ...';
    try {
      const res = await fetch('/api/test-worker', { method: 'POST', body: JSON.stringify({ action: 'get_card', card_number: num }) });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);

      if (data.ok || data.success) {
        document.getElementById('upCardNum').value = data.card || num;
        document.getElementById('upName').value = data.holder || data.name || '';
        if (data.folder_id !== undefined) document.getElementById('upFolder').value = data.folder_id;
        if (data.female !== undefined) document.getElementById('upFemale').value = data.female;
        if (data.pay_limit !== undefined) document.getElementById('upPayLimit').value = data.pay_limit;
        if (data.start_date) document.getElementById('upStartDate').value = data.start_date;
        if (data.stop_date) document.getElementById('upStopDate').value = data.stop_date;
        if (data.birthday) document.getElementById('upBirthday').value = data.birthday;
        if (data.discount_code !== undefined) document.getElementById('upDiscount').value = data.discount_code;
        if (data.bonus !== undefined) document.getElementById('upBonus').value = data.bonus;
        if (data.balance !== undefined) document.getElementById('upDeposit').value = data.balance;
        if (data.tel1) document.getElementById('upTel1').value = data.tel1;
        if (data.tel2) document.getElementById('upTel2').value = data.tel2;
        if (data.email) document.getElementById('upEmail').value = data.email;
        if (data.address) document.getElementById('upAddress').value = data.address;
        if (data.ext_info) document.getElementById('upComment').value = data.ext_info;
        if (data.is_locked !== undefined) { document.getElementById('upLocked').value = (data.is_locked ? 1 : 0); isBlocked = Boolean(data.is_locked); }
        if (data.why_locked) document.getElementById('upWhyLocked').value = data.why_locked;
        if (data.seize !== undefined) document.getElementById('upSeize').value = data.seize;
        if (data.unpay !== undefined) document.getElementById('upUnpay').value = data.unpay;
        document.getElementById('upValidityPreset').value = 'custom';
        showToast('✓ Kartes dati ielādēti!', false);
      }
    } catch (e) { resEl.innerText = 'Kļūda: ' + e; }
  }

  async function doCardBalance(action) {
    const num = document.getElementById('qryCardNum').value.trim();
    const amount = parseFloat(document.getElementById('opAmount').value);
    if (!num || isNaN(amount) || amount <= 0) return alert('Ievadiet derīgu kartes numuru un summu > 0');
    const resEl = document.getElementById('queryResult');
    resEl.innerText = action + ' ' + amount + ' EUR...';
    try {
      const res = await fetch('/api/test-worker', { method: 'POST', body: JSON.stringify({ action: action, card_number: num, amount: amount }) });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      const done = data.ok || data.success;
      showToast(done ? action + ' izpildīts veiksmīgi' : '✕ ' + action + ' kļūda: ' + (data.error || ''), !done);
    } catch (e) { resEl.innerText = 'Kļūda: ' + e; }
  }

  let isBlocked = false;
  async function doCardBlock() {
    const num = document.getElementById('qryCardNum').value.trim();
    if (!num) return alert('Ievadiet kartes numuru');
    const action = isBlocked ? 'unblock' : 'block';
    const resEl = document.getElementById('queryResult');
    resEl.innerText = action + 'ing card...';
    try {
      const res = await fetch('/api/test-worker', { method: 'POST', body: JSON.stringify({ action: action, card_number: num }) });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      if (data.ok) {
        isBlocked = !isBlocked;
        showToast('Kartes bloķēšanas statuss mainīts', false);
      }
    } catch (e) { resEl.innerText = 'Kļūda: ' + e; }
  }

  async function saveCard() {
    const cardNum = document.getElementById('upCardNum').value.trim();
    if (!cardNum) return alert('Kartes numurs ir obligāts');
    const payload = {
      action: 'upsert_card',
      card_number: cardNum,
      person_name: document.getElementById('upName').value.trim(),
      folder: parseInt(document.getElementById('upFolder').value, 10) || 0,
      female: parseInt(document.getElementById('upFemale').value, 10),
      pay_limit: parseFloat(document.getElementById('upPayLimit').value) || 0,
      start_date: document.getElementById('upStartDate').value.trim(),
      stop_date: document.getElementById('upStopDate').value.trim(),
      birthday: document.getElementById('upBirthday').value.trim(),
      discount: parseInt(document.getElementById('upDiscount').value, 10) || 0,
      bonus: parseInt(document.getElementById('upBonus').value, 10) || 0,
      deposit_amount: parseFloat(document.getElementById('upDeposit').value) || 0,
      tel1: document.getElementById('upTel1').value.trim(),
      tel2: document.getElementById('upTel2').value.trim(),
      email: document.getElementById('upEmail').value.trim(),
      address: document.getElementById('upAddress').value.trim(),
      comment: document.getElementById('upComment').value.trim(),
      locked: parseInt(document.getElementById('upLocked').value, 10) || 0,
      why_locked: document.getElementById('upWhyLocked').value.trim(),
      seize: parseInt(document.getElementById('upSeize').value, 10) || 0,
      unpay: parseInt(document.getElementById('upUnpay').value, 10) || 0
    };
    const resEl = document.getElementById('upsertResult');
    resEl.style.display = 'block';
    resEl.innerText = 'Sūta kartes datus uz CardServ...';
    try {
      const res = await fetch('/api/test-worker', { method: 'POST', body: JSON.stringify(payload) });
      const data = await res.json();
      resEl.innerText = JSON.stringify(data, null, 2);
      if (data.ok || data.success) {
        showToast('✓ Karte veiksmīgi saglabāta CardServ!', false);
        fetchLogs();
      } else {
        showToast('✕ Kļūda saglabājot karti: ' + (data.error || ''), true);
      }
    } catch (e) { resEl.innerText = 'Kļūda: ' + e; }
  }

  function clearUpsertForm() {
    document.getElementById('upCardNum').value = '';
    document.getElementById('upName').value = '';
    document.getElementById('upFolder').value = '0';
    document.getElementById('upFemale').value = '-1';
    document.getElementById('upPayLimit').value = '';
    document.getElementById('upStartDate').value = formatDateDMY(new Date());
    document.getElementById('upValidityPreset').value = '1_year';
    calculateStopDate();
    document.getElementById('upBirthday').value = '';
    document.getElementById('upDiscount').value = '0';
    document.getElementById('upBonus').value = '0';
    document.getElementById('upDeposit').value = '';
    document.getElementById('upTel1').value = '';
    document.getElementById('upTel2').value = '';
    document.getElementById('upEmail').value = '';
    document.getElementById('upAddress').value = '';
    document.getElementById('upComment').value = '';
    document.getElementById('upLocked').value = '0';
    document.getElementById('upWhyLocked').value = '';
    document.getElementById('upSeize').value = '0';
    document.getElementById('upUnpay').value = '0';
    document.getElementById('upsertResult').style.display = 'none';
  }

  // Initial load
  initTheme();
  document.getElementById('upStartDate').value = formatDateDMY(new Date());
  document.getElementById('upValidityPreset').value = '1_year';
  calculateStopDate();
  loadFolders();
  loadStatus();
  fetchLogs();
  setInterval(loadStatus, 10000);
  setInterval(fetchLogs, 4000);
</script>
</body>
</html>";
      // The charset here matches both the encoding used on the next line and the page's own meta
      // tag. Without it a browser may guess the encoding and garble the Latvian letters and the
      // emoji in the text.
      resp.ContentType = "text/html; charset=utf-8";
      // The response needs bytes, not characters, and the two counts differ for non-ASCII text:
      // "ā" is one char but two UTF-8 bytes. Encoding.UTF8.GetBytes also adds no byte-order mark,
      // so the body starts directly with the doctype.
      byte[] buffer = Encoding.UTF8.GetBytes(htmlPage);
      // The length must be the byte count from the buffer, not htmlPage.Length. A character count
      // would be too small for this page and would cut the body short. The length also has to be
      // set before the first write, because HttpListener sends the headers with that write.
      resp.ContentLength64 = buffer.Length;
      // The whole buffer is written in one call, so the body matches the declared ContentLength64
      // exactly.
      resp.OutputStream.Write(buffer, 0, buffer.Length);
      // Close flushes the body, ends the response and releases the request's connection. After
      // this line the caller must not write to or change resp.
      resp.Close(); }  }}
