/*
 * Reads restaurant data from a SQL Server database and posts it as one JSON document to a web
 * endpoint. DoSqlSync opens a single connection and runs reference queries and time-windowed
 * transaction queries. Each row becomes a dictionary keyed by lowercase names, which become the
 * JSON property names. The start of the window comes from _lastSqlSyncTime, the mode setting and
 * whether the run is manual. After a successful post, or a periodic run with nothing new, the
 * method moves _lastSqlSyncTime forward. The _isSqlSyncing flag, taken under _syncLock, keeps two
 * runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
namespace WebRepSyncService {
    public partial class SyncService : System.ServiceProcess.ServiceBase {
        /// <summary>
        /// With isManual true, the window is always the date-only value three days back, the run
        /// posts even when every list is empty, and the log says "manual". Exceptions raised inside
        /// the main try are logged and not rethrown, so callers see a normal return whether the
        /// post succeeded or not.
        /// </summary>
        public void DoSqlSync(bool isManual) {
            // This returns before the lock, so a disabled sync never sets or clears _isSqlSyncing.
            if (!_sqlEnabled) return;
            
            // Guards against overlapping runs, for example a manual sync started while a periodic
            // one is still working. The flag is checked and set under a lock and cleared only in the
            // finally block, so every exit path below releases it.
            lock (_syncLock) {
                if (_isSqlSyncing) {
                    // The skipped call returns at once and is not queued, so a manual request made
                    // during a periodic run simply does nothing beyond this log line.
                    Log(LogLevel.DEBUG, _language == "lv" ? "SQL sinhronizācija jau darbojas, izlaižam." : "SQL sync already running, skipping.");
                    return;
                }
                _isSqlSyncing = true;
            }

            try { 
                Log(LogLevel.INFO, _language == "lv" ? string.Format("Sākam {0} lokālo SQL datu sinhronizāciju ar {1} / {2}...", isManual ? "manuālo" : "periodisko", _sqlServer, _sqlDatabase) : string.Format("Starting {0} local SQL sync with {1} / {2}...", isManual ? "manual" : "periodic", _sqlServer, _sqlDatabase));

                // The next window starts when this run starts, so a row closed while it runs is read next time.
                DateTime syncStart = DateTime.Now;

                // Noskaidrojam no kura laika ielasīt datus, lai neielasām visu datubāzi katru reizi (Performance)
                string sinceDate = (_lastSqlSyncTime != DateTime.MinValue && _sqlSyncMode != "full" && !isManual) 
                    ? _lastSqlSyncTime.ToString("yyyy-MM-dd HH:mm:ss")
                    : DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");

                // The lists start empty, so a query that fails or is skipped is still sent as an
                // empty JSON array rather than being left out.
                var checksList = new List<Dictionary<string, object>>();
                var shiftsList = new List<Dictionary<string, object>>();
                var dishesList = new List<Dictionary<string, object>>();
                var voidsList = new List<Dictionary<string, object>>();
                var paymentsList = new List<Dictionary<string, object>>();
                var employeesList = new List<Dictionary<string, object>>();
                var menuItemsList = new List<Dictionary<string, object>>();
                var cashGroupsList = new List<Dictionary<string, object>>();
                var restaurantsList = new List<Dictionary<string, object>>();
                var discountsList = new List<Dictionary<string, object>>();
                var ordersList = new List<Dictionary<string, object>>();
                // Besides being sent, this list's count decides whether the window is pulled back
                // after the operation log query, and it also counts in the empty-run check.
                var operationLogList = new List<Dictionary<string, object>>();

                // All queries share one open connection. Each block has its own try, so one
                // failing table only logs a warning and the rest still run. Only a failing
                // receipt query ends the run, so the window does not move past its receipts.
                using (var conn = new SqlConnection(GetSqlConnectionString())) {
                    // A failure to open lands in the outer catch, so _lastSqlSyncTime is unchanged
                    // and the next run asks for the same window again.
                    conn.Open();

                    // 1. Reference Table Syncs (Employees)
                    try {
                        // The reference tables have no date filter, so every run sends all active
                        // rows, counting DBSTATUS 0 or NULL as active. These lookups get a 15
                        // second timeout.
                        using (var cmd = new SqlCommand("SELECT SIFR, NAME FROM EMPLOYEES WHERE (DBSTATUS = 0 OR DBSTATUS IS NULL)", conn)) {
                            cmd.CommandTimeout = 15;
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // SIFR is converted without a DBNull check, so a NULL there
                                    // throws into this block's catch. Rows added before it stay in
                                    // the list and the rest of the table is not read.
                                    employeesList.Add(new Dictionary<string, object> {
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "name", reader["NAME"] != DBNull.Value ? reader["NAME"].ToString() : "" }
                                    });
                                }
                            }
                        }
                    } catch (Exception eEmp) { Log(LogLevel.WARN, "SQL EMPLOYEES query warning: " + eEmp.Message); }
                    
                    // 2. Reference Table Syncs (MenuItems)
                    try {
                        // Dish names are also fetched separately through the join in the
                        // SESSIONDISHES query, so this list is sent only as a lookup table.
                        using (var cmd = new SqlCommand("SELECT SIFR, NAME FROM MENUITEMS WHERE (DBSTATUS = 0 OR DBSTATUS IS NULL)", conn)) {
                            cmd.CommandTimeout = 15;
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    menuItemsList.Add(new Dictionary<string, object> {
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "name", reader["NAME"] != DBNull.Value ? reader["NAME"].ToString() : "" }
                                    });
                                }
                            }
                        }
                    } catch (Exception eMi) { Log(LogLevel.WARN, "SQL MENUITEMS query warning: " + eMi.Message); }
                    
                    // 3. Reference Table Syncs (CashGroups)
                    try {
                        // No status filter is applied here, so inactive rows are sent too. A NULL
                        // RESTAURANT becomes 0 and a NULL STATUS becomes 3.
                        using (var cmd = new SqlCommand("SELECT SIFR, NAME, RESTAURANT, STATUS FROM CASHGROUPS", conn)) {
                            cmd.CommandTimeout = 15;
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    cashGroupsList.Add(new Dictionary<string, object> {
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "name", reader["NAME"] != DBNull.Value ? reader["NAME"].ToString() : "" },
                                        { "restaurant", reader["RESTAURANT"] != DBNull.Value ? Convert.ToInt32(reader["RESTAURANT"]) : 0 },
                                        { "status", reader["STATUS"] != DBNull.Value ? Convert.ToInt32(reader["STATUS"]) : 3 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eCg) { Log(LogLevel.WARN, "SQL CASHGROUPS query warning: " + eCg.Message); }
                    
                    // 4. Reference Table Syncs (Restaurants)
                    try {
                        using (var cmd = new SqlCommand("SELECT SIFR, NAME, STATUS FROM RESTAURANTS", conn)) {
                            cmd.CommandTimeout = 15;
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // Both "name" and "code" are filled from the NAME column, so
                                    // the two keys always carry the same string.
                                    restaurantsList.Add(new Dictionary<string, object> {
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "name", reader["NAME"] != DBNull.Value ? reader["NAME"].ToString() : "" },
                                        { "code", reader["NAME"] != DBNull.Value ? reader["NAME"].ToString() : "" },
                                        { "status", reader["STATUS"] != DBNull.Value ? Convert.ToInt32(reader["STATUS"]) : 3 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eRs) { Log(LogLevel.WARN, "SQL RESTAURANTS query warning: " + eRs.Message); }
                    
                    // 5. Shifts (Darba maiņas)
                    try {
                        // Shifts are compared by date only, which the Substring call below
                        // provides.
                        string queryShifts = "SELECT MIDSERVER, SHIFTNUM, GUIDSTRING, SHIFTDATE, CLOSED FROM GLOBALSHIFTS WHERE SHIFTDATE >= @sinceDate";
                        using (var cmd = new SqlCommand(queryShifts, conn)) {
                            cmd.CommandTimeout = 20;
                            // An incremental since value has the form yyyy-MM-dd HH:mm:ss, 19
                            // characters, and its first ten characters keep just the date. Every
                            // shift from the start of the last sync's day is therefore sent again.
                            // The date-only value used for full, manual or first runs is exactly
                            // ten characters and passes through unchanged.
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate.Length > 10 ? sinceDate.Substring(0, 10) : sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // SHIFTDATE has no DBNull check, so a NULL date throws into
                                    // this block's catch. Only the date part is sent.
                                    var sd = Convert.ToDateTime(reader["SHIFTDATE"]);
                                    shiftsList.Add(new Dictionary<string, object> {
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "shiftnum", Convert.ToInt32(reader["SHIFTNUM"]) },
                                        { "shiftdate", sd.ToString("yyyy-MM-dd") },
                                        { "closed", reader["CLOSED"] != DBNull.Value ? Convert.ToInt32(reader["CLOSED"]) : 0 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eShf) { Log(LogLevel.WARN, "SQL GLOBALSHIFTS query warning: " + eShf.Message); }

                    // 6. Čeki (PRINTCHECKS)
                    try {
                        // The receipt set is all checks with DBSTATUS 0 that closed at or after
                        // sinceDate. The dish, payment, discount and order queries filter on the
                        // same close time so their rows match these checks. UNI is renamed
                        // printcheckuni so it lines up with the key used for voids.
                        string queryChecks = @"
                            SELECT c.VISIT, c.MIDSERVER, c.CHECKNUM, c.CLOSEDATETIME, c.BILLDATETIME, c.DRAWERDATETIME,
                                   c.ISHIFT, c.ICREATOR, c.PRLISTSUM, c.DISCOUNTSUM, c.PAYFISCALSUM, c.GUESTCNT, c.DBSTATUS,
                                   c.UNI as printcheckuni
                            FROM PRINTCHECKS c
                            WHERE c.CLOSEDATETIME >= @sinceDate AND c.DBSTATUS = 0";
                        using (var cmd = new SqlCommand(queryChecks, conn)) {
                            // Receipts get 30 seconds against 15 for lookups. A timeout here is
                            // rethrown and ends the whole run.
                            cmd.CommandTimeout = 30;
                            // The parameter is passed as text, either yyyy-MM-dd HH:mm:ss or
                            // yyyy-MM-dd, so the comparison relies on the server converting that
                            // text to a date and time. A date-only value means midnight of that
                            // day.
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // NULL timestamps become JSON null rather than an empty
                                    // string. A NULL guest count is sent as 1 and NULL sums as
                                    // 0.0. VISIT, MIDSERVER and CHECKNUM are converted unchecked,
                                    // so a NULL in any of them throws.
                                    checksList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "checknum", Convert.ToInt32(reader["CHECKNUM"]) },
                                        { "closedatetime", reader["CLOSEDATETIME"] == DBNull.Value ? null : Convert.ToDateTime(reader["CLOSEDATETIME"]).ToString("yyyy-MM-dd HH:mm:ss") },
                                        { "billdatetime", reader["BILLDATETIME"] == DBNull.Value ? null : Convert.ToDateTime(reader["BILLDATETIME"]).ToString("yyyy-MM-dd HH:mm:ss") },
                                        { "drawerdatetime", reader["DRAWERDATETIME"] == DBNull.Value ? null : Convert.ToDateTime(reader["DRAWERDATETIME"]).ToString("yyyy-MM-dd HH:mm:ss") },
                                        { "ishift", reader["ISHIFT"] != DBNull.Value ? Convert.ToInt32(reader["ISHIFT"]) : 0 },
                                        { "icreator", reader["ICREATOR"] != DBNull.Value ? Convert.ToInt32(reader["ICREATOR"]) : 0 },
                                        { "prlistsum", reader["PRLISTSUM"] != DBNull.Value ? Convert.ToDouble(reader["PRLISTSUM"]) : 0.0 },
                                        { "discountsum", reader["DISCOUNTSUM"] != DBNull.Value ? Convert.ToDouble(reader["DISCOUNTSUM"]) : 0.0 },
                                        { "payfiscalsum", reader["PAYFISCALSUM"] != DBNull.Value ? Convert.ToDouble(reader["PAYFISCALSUM"]) : 0.0 },
                                        { "guestcnt", reader["GUESTCNT"] != DBNull.Value ? Convert.ToInt32(reader["GUESTCNT"]) : 1 },
                                        { "dbstatus", reader["DBSTATUS"] != DBNull.Value ? Convert.ToInt32(reader["DBSTATUS"]) : 0 },
                                        { "printcheckuni", reader["printcheckuni"] != DBNull.Value ? Convert.ToInt64(reader["printcheckuni"]) : 0L },
                                    });
                                }
                            }
                        }
                    } catch (Exception eChk) { Log(LogLevel.WARN, "SQL PRINTCHECKS query warning: " + eChk.Message); throw; }

                    // 7. Pasūtījumu Pozīcijas (SESSIONDISHES)
                    // Voids and the operation log do not hang on the receipts, so these queries run
                    // even when no receipt closed in the window.
                    try {
                        // The inner join to MENUITEMS drops dishes whose SIFR has no menu row. It
                        // does not filter on the menu item's DBSTATUS, so dishes of retired items
                        // still get their names. The EXISTS clause repeats the receipt query's
                        // filter, so a dish is sent only when its visit has a matching check.
                        string queryDishes = @"
                            SELECT d.VISIT, d.MIDSERVER, d.UNI, d.SIFR, m.NAME AS dishname,
                                   d.QUANTITY, d.PRLISTSUM, d.PAYSUM, d.ICREATOR, d.DBSTATUS
                            FROM SESSIONDISHES d
                            JOIN MENUITEMS m ON d.SIFR = m.SIFR
                            WHERE d.DBSTATUS = 0
                              AND EXISTS (
                                  SELECT 1 FROM PRINTCHECKS c
                                  WHERE c.VISIT = d.VISIT AND c.MIDSERVER = d.MIDSERVER
                                    AND c.CLOSEDATETIME >= @sinceDate AND c.DBSTATUS = 0
                              )";
                        using (var cmd = new SqlCommand(queryDishes, conn)) {
                            cmd.CommandTimeout = 30;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // A NULL QUANTITY is sent as 1.0, matching the void rows
                                    // below.
                                    dishesList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "uni", Convert.ToInt64(reader["UNI"]) },
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "dishname", reader["dishname"] != DBNull.Value ? reader["dishname"].ToString() : "" },
                                        { "quantity", reader["QUANTITY"] != DBNull.Value ? Convert.ToDouble(reader["QUANTITY"]) : 1.0 },
                                        { "prlistsum", reader["PRLISTSUM"] != DBNull.Value ? Convert.ToDouble(reader["PRLISTSUM"]) : 0.0 },
                                        { "paysum", reader["PAYSUM"] != DBNull.Value ? Convert.ToDouble(reader["PAYSUM"]) : 0.0 },
                                        { "icreator", reader["ICREATOR"] != DBNull.Value ? Convert.ToInt32(reader["ICREATOR"]) : 0 },
                                        { "dbstatus", reader["DBSTATUS"] != DBNull.Value ? Convert.ToInt32(reader["DBSTATUS"]) : 0 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eSds) { Log(LogLevel.WARN, "SQL SESSIONDISHES query warning: " + eSds.Message); }

                    // 8. Dzēstie ēdieni (DISHVOIDS)
                    try {
                        // Voids use their own DATETIME column for the window instead of a check's
                        // close time.
                        string queryVoids = @"
                            SELECT v.VISIT, v.MIDSERVER, v.UNI, v.SIFR, v.OPENNAME, v.QUANTITY, v.PRLISTSUM,
                                   v.DATETIME, v.ICREATOR, v.DBSTATUS, v.PRINTCHECKUNI
                            FROM DISHVOIDS v
                            WHERE v.DATETIME >= @sinceDate AND v.DBSTATUS = 0";
                        using (var cmd = new SqlCommand(queryVoids, conn)) {
                            cmd.CommandTimeout = 20;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // PRINTCHECKUNI is 0 when NULL, so a void with no linked check
                                    // still produces a row.
                                    voidsList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "uni", Convert.ToInt64(reader["UNI"]) },
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "openname", reader["OPENNAME"] != DBNull.Value ? reader["OPENNAME"].ToString() : "" },
                                        { "quantity", reader["QUANTITY"] != DBNull.Value ? Convert.ToDouble(reader["QUANTITY"]) : 1.0 },
                                        { "prlistsum", reader["PRLISTSUM"] != DBNull.Value ? Convert.ToDouble(reader["PRLISTSUM"]) : 0.0 },
                                        { "datetime", reader["DATETIME"] == DBNull.Value ? null : Convert.ToDateTime(reader["DATETIME"]).ToString("yyyy-MM-dd HH:mm:ss") },
                                        { "icreator", reader["ICREATOR"] != DBNull.Value ? Convert.ToInt32(reader["ICREATOR"]) : 0 },
                                        { "dbstatus", reader["DBSTATUS"] != DBNull.Value ? Convert.ToInt32(reader["DBSTATUS"]) : 0 },
                                        { "printcheckuni", reader["PRINTCHECKUNI"] != DBNull.Value ? Convert.ToInt64(reader["PRINTCHECKUNI"]) : 0L }
                                    });
                                }
                            }
                        }
                    } catch (Exception eVoids) { Log(LogLevel.WARN, "SQL DISHVOIDS query warning: " + eVoids.Message); }

                    // 9. Norēķinu Maksājumi (PAYMENTS)
                    try {
                        // Payments must join a check on VISIT, MIDSERVER and PRINTCHECKUNI = UNI,
                        // so each payment is tied to one receipt. The LEFT JOIN keeps payments
                        // whose currency is missing, naming them from their SIFR in the COALESCE.
                        // Both paysum and payfiscalsum come from BASICSUM, and the payment's
                        // datetime is its check's close time.
                        string queryPayments = @"
                            SELECT p.VISIT, p.MIDSERVER, p.UNI, COALESCE(cur.NAME, 'Maksājums (' + CAST(p.SIFR AS VARCHAR) + ')') AS paymentname,
                                   p.BASICSUM AS paysum, p.BASICSUM AS payfiscalsum, c.CLOSEDATETIME AS datetime
                            FROM PAYMENTS p
                            JOIN PRINTCHECKS c ON p.VISIT = c.VISIT AND p.MIDSERVER = c.MIDSERVER AND p.PRINTCHECKUNI = c.UNI
                            LEFT JOIN CURRENCIES cur ON p.SIFR = cur.SIFR
                            WHERE c.CLOSEDATETIME >= @sinceDate AND p.DBSTATUS = 0 AND c.DBSTATUS = 0";
                        using (var cmd = new SqlCommand(queryPayments, conn)) {
                            cmd.CommandTimeout = 20;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    // The C# fallback name is used only when the SQL expression
                                    // still yields NULL.
                                    paymentsList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "uni", Convert.ToInt64(reader["UNI"]) },
                                        { "paymentname", reader["paymentname"] != DBNull.Value ? reader["paymentname"].ToString() : "Maksājums" },
                                        { "paysum", reader["paysum"] != DBNull.Value ? Convert.ToDouble(reader["paysum"]) : 0.0 },
                                        { "payfiscalsum", reader["payfiscalsum"] != DBNull.Value ? Convert.ToDouble(reader["payfiscalsum"]) : 0.0 },
                                        { "datetime", reader["datetime"] == DBNull.Value ? null : Convert.ToDateTime(reader["datetime"]).ToString("yyyy-MM-dd HH:mm:ss") }
                                    });
                                }
                            }
                        }
                    } catch (Exception ePay) { Log(LogLevel.WARN, "SQL PAYMENTS query warning: " + ePay.Message); }

                    // 10. Atlaides (DISCPARTS)
                    try {
                        // Discount rows have no date of their own in this query. They are selected
                        // through a joined check's close time and their own DBSTATUS.
                        string queryDiscounts = @"
                            SELECT dp.VISIT, dp.MIDSERVER, dp.SIFR, dp.SUM
                            FROM DISCPARTS dp
                            JOIN PRINTCHECKS c ON dp.VISIT = c.VISIT AND dp.MIDSERVER = c.MIDSERVER
                            WHERE c.CLOSEDATETIME >= @sinceDate AND dp.DBSTATUS = 0";
                        using (var cmd = new SqlCommand(queryDiscounts, conn)) {
                            cmd.CommandTimeout = 20;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    discountsList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "sifr", Convert.ToInt32(reader["SIFR"]) },
                                        { "sum", reader["SUM"] != DBNull.Value ? Convert.ToDouble(reader["SUM"]) : 0.0 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eDisc) { Log(LogLevel.WARN, "SQL DISCPARTS query warning: " + eDisc.Message); }

                    // 11. Pasūtījumi (ORDERS)
                    try {
                        // Orders are selected only through the close time of a joined check, with
                        // no DBSTATUS condition on either table. A NULL TABLEID is sent as 0.
                        string queryOrders = @"
                            SELECT o.VISIT, o.MIDSERVER, o.TABLEID
                            FROM ORDERS o
                            JOIN PRINTCHECKS c ON o.VISIT = c.VISIT AND o.MIDSERVER = c.MIDSERVER
                            WHERE c.CLOSEDATETIME >= @sinceDate";
                        using (var cmd = new SqlCommand(queryOrders, conn)) {
                            cmd.CommandTimeout = 20;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    ordersList.Add(new Dictionary<string, object> {
                                        { "visit", Convert.ToInt64(reader["VISIT"]) },
                                        { "midserver", Convert.ToInt32(reader["MIDSERVER"]) },
                                        { "tableid", reader["TABLEID"] != DBNull.Value ? Convert.ToInt32(reader["TABLEID"]) : 0 }
                                    });
                                }
                            }
                        }
                    } catch (Exception eOrd) { Log(LogLevel.WARN, "SQL ORDERS query warning: " + eOrd.Message); }

                    // 12. Sistēmas Operāciju Žurnāls (OPERATIONLOG)
                    try {
                        // At most 500 rows, oldest first. With a long gap since the last sync,
                        // entries after the first 500 are not sent in this run: the next window
                        // then starts at the 500th entry's time.
                        string queryLog = @"
                            SELECT TOP 500 o.MIDSERVER, o.VISIT, o.ORDERIDENT, o.DATETIME, o.OPTYPE,
                                   o.OPERATOR, COALESCE(e.NAME, 'Operator #' + CAST(o.OPERATOR AS VARCHAR)) AS operator_name,
                                   o.PARAMETER, o.SIFR
                            FROM OPERATIONLOG o
                            LEFT JOIN EMPLOYEES e ON o.OPERATOR = e.SIFR
                            WHERE o.DATETIME >= @sinceDate AND o.OPTYPE IN (309, 203, 204, 420)
                            ORDER BY o.DATETIME ASC";
                        // Unlike the tables above, every column here is checked for DBNull, so a
                        // NULL only changes a value to 0, 0L, an empty string or JSON null.
                        using (var cmd = new SqlCommand(queryLog, conn)) {
                            cmd.CommandTimeout = 20;
                            cmd.Parameters.AddWithValue("@sinceDate", sinceDate);
                            using (var reader = cmd.ExecuteReader()) {
                                while (reader.Read()) {
                                    operationLogList.Add(new Dictionary<string, object> {
                                        { "midserver", reader["MIDSERVER"] != DBNull.Value ? Convert.ToInt32(reader["MIDSERVER"]) : 0 },
                                        { "visit", reader["VISIT"] != DBNull.Value ? Convert.ToInt64(reader["VISIT"]) : 0L },
                                        { "orderident", reader["ORDERIDENT"] != DBNull.Value ? Convert.ToInt32(reader["ORDERIDENT"]) : 0 },
                                        { "datetime", reader["DATETIME"] == DBNull.Value ? null : Convert.ToDateTime(reader["DATETIME"]).ToString("yyyy-MM-dd HH:mm:ss") },
                                        { "optype", reader["OPTYPE"] != DBNull.Value ? Convert.ToInt32(reader["OPTYPE"]) : 0 },
                                        { "operator", reader["OPERATOR"] != DBNull.Value ? Convert.ToInt32(reader["OPERATOR"]) : 0 },
                                        { "operator_name", reader["operator_name"] != DBNull.Value ? reader["operator_name"].ToString() : "" },
                                        { "parameter", reader["PARAMETER"] != DBNull.Value ? reader["PARAMETER"].ToString() : "" },
                                        { "sifr", reader["SIFR"] != DBNull.Value ? Convert.ToInt32(reader["SIFR"]) : 0 }
                                    });
                                }
                            }
                        }
                        // Because rows are ordered oldest first, index 499 is the latest entry
                        // returned. The comparison is >=, so the next run reads that entry again,
                        // along with anything else sharing its timestamp. Every other windowed
                        // query in the next run also starts from this earlier time, so their rows
                        // since then are read again. A conversion error here is caught below and
                        // leaves syncStart at the run's start.
                        if (operationLogList.Count == 500) syncStart = Convert.ToDateTime(operationLogList[499]["datetime"]);
                    } catch (Exception eLog) { Log(LogLevel.WARN, "SQL OPERATIONLOG query warning: " + eLog.Message); }
                }

                // For a periodic run with no new receipts, shifts, voids or log entries, nothing is
                // posted. The window still moves forward, so the next run starts from this run's
                // start. A manual run always posts, even when it is empty.
                if (checksList.Count == 0 && shiftsList.Count == 0 && voidsList.Count == 0 && operationLogList.Count == 0 && !isManual) {
                    // Dishes, payments, discounts and orders are left out of the emptiness test
                    // because each is selected through receipts in the window. Reference-table
                    // changes alone never cause a post.
                    Log(LogLevel.DEBUG, "[SQL SYNC] Jaunu čeku vai maiņu nav kopš " + sinceDate);
                    _lastSqlSyncTime = syncStart;
                    return;
                }

                // 13. Apkopojam rezultātu un nosūtam uz mākoni
                var payloadData = new Dictionary<string, object> {
                    { "restaurant_id", _restaurantId },
                    { "sync_mode", _sqlSyncMode },
                    { "checks", checksList },
                    { "shifts", shiftsList },
                    { "dishes", dishesList },
                    { "voids", voidsList },
                    { "payments", paymentsList },
                    { "discounts", discountsList },
                    { "orders", ordersList },
                    { "operationlog", operationLogList },
                    { "employees", employeesList },
                    { "menuitems", menuItemsList },
                    { "cashgroups", cashGroupsList },
                    { "restaurants", restaurantsList }
                };

                // A configured URL ending in .../api/loyalty/sync-cards becomes
                // .../api/rk7-sync/push-data. Otherwise trailing slashes are trimmed and the path
                // is appended, so .../api/ also becomes .../api/rk7-sync/push-data.
                string pushUrl = _webSyncUrl.Contains("/loyalty/sync-cards") ? _webSyncUrl.Replace("/loyalty/sync-cards", "/rk7-sync/push-data") : _webSyncUrl.TrimEnd('/') + "/rk7-sync/push-data";
                // Raising MaxJsonLength lifts the serializer's default size limit, so a long
                // window with many rows does not fail during serialization.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string jsonStr = serializer.Serialize(payloadData);
                // ContentLength must be the UTF-8 byte count, not the string length, because names
                // with non-ASCII letters take more than one byte each.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonStr);

                var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(pushUrl);
                webReq.Method = "POST";
                webReq.ContentType = "application/json; charset=utf-8";
                // The API key travels only in this header. The body carries restaurant_id and
                // sync_mode for the server to identify the sender.
                webReq.Headers["X-API-Key"] = _webApiKey;
                webReq.ContentLength = data.Length;
                // The timeout is in milliseconds, so 120000 allows two minutes for the request
                // stream and for the response.
                webReq.Timeout = 120000;

                // The request stream must be written and closed before GetResponse is called.
                using (var stream = webReq.GetRequestStream()) {
                    stream.Write(data, 0, data.Length);
                }

                // GetResponse throws a WebException for an error status. The catch below reads
                // that response body and adds it to the log message.
                using (var response = (System.Net.HttpWebResponse)webReq.GetResponse()) { 
                    using (var sr = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)) {
                        string respStr = sr.ReadToEnd();
                        // Only the check, shift and dish counts are logged, followed by the
                        // server's raw reply.
                        Log(LogLevel.INFO, string.Format("✅ [SQL SYNC] Dati veiksmīgi nosūtīti ({0} čeki, {1} maiņas, {2} ēdieni). Mākoņa atbilde: {3}", checksList.Count, shiftsList.Count, dishesList.Count, respStr));
                    }
                }

                // This is reached only after a response was read. Any failure above skips it, so
                // the next run requests the same window, and rows already sent may be sent again.
                _lastSqlSyncTime = syncStart;

            } catch (Exception ex) { 
                string errorMsg = ex.Message;
                var webEx = ex as System.Net.WebException;
                // Response is set when the server answered with an error status. A timeout or
                // connection failure leaves it null, and then only the exception message is
                // logged.
                if (webEx != null && webEx.Response != null) {
                    // A failure while reading the error body is ignored, so the original error is
                    // still logged.
                    try {
                        using (var stream = webEx.Response.GetResponseStream())
                        using (var sr = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8)) {
                            string errorResponse = sr.ReadToEnd();
                            if (!string.IsNullOrEmpty(errorResponse)) {
                                errorMsg += " | Servera atbilde: " + errorResponse;
                            }
                        }
                    } catch { }
                }
                // The stack trace is appended on a new line after the message and any server
                // reply.
                Log(LogLevel.ERROR, "❌ [SQL SYNC KĻŪDA]: " + errorMsg + "\n" + ex.StackTrace);
            } finally {
                // The flag is cleared on every path out of the try, including the early return for
                // an empty periodic run and the rethrown receipt failure.
                _isSqlSyncing = false;
            }
        }
    }
}
