/*
 * Turns a JSON request into a command line for CscSyncWorker.exe in the service's application
 * directory, runs it, and returns its reply as a JSON string. RunWorkerDirect reads the action and
 * card fields from the payload and adds the connection settings from the _cardServHost,
 * _cardServPort, _cardServUser and _cardServPassword fields. Each text value goes through
 * EscapeArg so that it reaches the worker as one argument. The worker's standard output is
 * returned from its first brace onward; otherwise a small result object is built from the exit
 * code and both streams. Errors inside the method come back as an ok false object and are not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;

namespace WebRepSyncService
{
    public partial class SyncService : ServiceBase
    {
        /// <summary>
        /// Quotes one value by the Windows command-line parsing convention, where backslashes are
        /// literal except when they come before a double quote. Example: C:\dir\ becomes "C:\dir\\"
        /// and a\"b becomes "a\\\"b".
        /// </summary>
        private static string EscapeArg(string value)
        {
            // Null and empty both become a pair of quotes, so the flag still gets an empty
            // argument and does not take the next flag as its value.
            if (string.IsNullOrEmpty(value)) return "\"\"";
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted here, because how many to write depends on the
                // character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Writing 2n+1 backslashes before a quote parses back as n literal backslashes
                    // followed by a literal quote.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Before any other character the counted backslashes are copied unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Every return gives a JSON string: either the worker's own output or an object with ok
        /// and either error or output fields.
        /// </summary>
        private string RunWorkerDirect(string jsonPayload)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                // Malformed JSON throws here and ends in the catch block, which returns ok false
                // with the parser's message.
                var payload = serializer.Deserialize<Dictionary<string, object>>(jsonPayload);

                // A payload without an action key runs the status mode.
                string action = payload.ContainsKey("action") ? Convert.ToString(payload["action"]) : "status";
                string workerPath = Path.Combine(_appDir, "CscSyncWorker.exe");

                // The worker's presence is checked before any argument is built, so a missing
                // worker is reported without starting a process.
                if (!File.Exists(workerPath))
                {
                    return serializer.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", "CscSyncWorker.exe not found" } });
                }

                // Connection flags come first on every command line. The port is inserted without
                // quoting and the other three values go through EscapeArg.
                string workerArgs = $"--server {EscapeArg(_cardServHost)} --port {_cardServPort} --user {EscapeArg(_cardServUser)} --pwd {EscapeArg(_cardServPassword)}";

                if (action == "status")
                {
                    workerArgs += " --mode status";
                }
                else if (action == "card_info" || action == "get_card")
                {
                    // card_number wins over card. If neither key is present, the card argument is
                    // an empty quoted string.
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : (payload.ContainsKey("card") ? Convert.ToString(payload["card"]) : "");
                    workerArgs += " --mode get_card --card " + EscapeArg(card);
                }
                else if (action == "upsert_card" || action == "set_status")
                {
                    // Each option below uses the first key present among its aliases, and an
                    // option with no key in the payload is left off the command line. A key
                    // holding JSON null converts to an empty string and so becomes an empty quoted
                    // argument.
                    workerArgs += " --mode upsert_card";
                    if (payload.ContainsKey("card_number")) workerArgs += " --card " + EscapeArg(Convert.ToString(payload["card_number"]));
                    else if (payload.ContainsKey("card")) workerArgs += " --card " + EscapeArg(Convert.ToString(payload["card"]));

                    if (payload.ContainsKey("person_name")) workerArgs += " --holder " + EscapeArg(Convert.ToString(payload["person_name"]));
                    else if (payload.ContainsKey("holder")) workerArgs += " --holder " + EscapeArg(Convert.ToString(payload["holder"]));
                    else if (payload.ContainsKey("name")) workerArgs += " --holder " + EscapeArg(Convert.ToString(payload["name"]));

                    if (payload.ContainsKey("folder")) workerArgs += " --folder " + EscapeArg(Convert.ToString(payload["folder"]));
                    else if (payload.ContainsKey("folder_id")) workerArgs += " --folder " + EscapeArg(Convert.ToString(payload["folder_id"]));

                    if (payload.ContainsKey("tel1")) workerArgs += " --tel1 " + EscapeArg(Convert.ToString(payload["tel1"]));
                    else if (payload.ContainsKey("phone")) workerArgs += " --phone " + EscapeArg(Convert.ToString(payload["phone"]));

                    if (payload.ContainsKey("email")) workerArgs += " --email " + EscapeArg(Convert.ToString(payload["email"]));

                    if (payload.ContainsKey("deposit_amount")) workerArgs += " --deposit " + EscapeArg(Convert.ToString(payload["deposit_amount"]));
                    else if (payload.ContainsKey("amount")) workerArgs += " --deposit " + EscapeArg(Convert.ToString(payload["amount"]));

                    if (payload.ContainsKey("bonus_amount")) workerArgs += " --bonus " + EscapeArg(Convert.ToString(payload["bonus_amount"]));
                    else if (payload.ContainsKey("bonus")) workerArgs += " --bonus " + EscapeArg(Convert.ToString(payload["bonus"]));

                    if (payload.ContainsKey("comment")) workerArgs += " --comment " + EscapeArg(Convert.ToString(payload["comment"]));
                    else if (payload.ContainsKey("ext_info")) workerArgs += " --comment " + EscapeArg(Convert.ToString(payload["ext_info"]));

                    if (payload.ContainsKey("expired")) workerArgs += " --expired " + EscapeArg(Convert.ToString(payload["expired"]));
                    else if (payload.ContainsKey("stop_date")) workerArgs += " --expired " + EscapeArg(Convert.ToString(payload["stop_date"]));

                    if (payload.ContainsKey("start_date")) workerArgs += " --startdate " + EscapeArg(Convert.ToString(payload["start_date"]));
                    else if (payload.ContainsKey("startdate")) workerArgs += " --startdate " + EscapeArg(Convert.ToString(payload["startdate"]));

                    if (payload.ContainsKey("birthday")) workerArgs += " --birthday " + EscapeArg(Convert.ToString(payload["birthday"]));

                    if (payload.ContainsKey("female")) workerArgs += " --female " + EscapeArg(Convert.ToString(payload["female"]));
                    else if (payload.ContainsKey("gender")) workerArgs += " --female " + EscapeArg(Convert.ToString(payload["gender"]));

                    if (payload.ContainsKey("pay_limit")) workerArgs += " --paylimit " + EscapeArg(Convert.ToString(payload["pay_limit"]));
                    else if (payload.ContainsKey("paylimit")) workerArgs += " --paylimit " + EscapeArg(Convert.ToString(payload["paylimit"]));

                    if (payload.ContainsKey("discount")) workerArgs += " --discount " + EscapeArg(Convert.ToString(payload["discount"]));
                    else if (payload.ContainsKey("discount_code")) workerArgs += " --discount " + EscapeArg(Convert.ToString(payload["discount_code"]));

                    if (payload.ContainsKey("tel2")) workerArgs += " --tel2 " + EscapeArg(Convert.ToString(payload["tel2"]));
                    else if (payload.ContainsKey("phone2")) workerArgs += " --tel2 " + EscapeArg(Convert.ToString(payload["phone2"]));

                    if (payload.ContainsKey("address")) workerArgs += " --address " + EscapeArg(Convert.ToString(payload["address"]));

                    if (payload.ContainsKey("locked")) workerArgs += " --locked " + EscapeArg(Convert.ToString(payload["locked"]));
                    else if (payload.ContainsKey("is_locked")) workerArgs += " --locked " + (Convert.ToBoolean(payload["is_locked"]) ? "1" : "0");

                    if (payload.ContainsKey("why_locked")) workerArgs += " --whylocked " + EscapeArg(Convert.ToString(payload["why_locked"]));

                    if (payload.ContainsKey("seize")) workerArgs += " --seize " + EscapeArg(Convert.ToString(payload["seize"]));
                    if (payload.ContainsKey("unpay")) workerArgs += " --unpay " + EscapeArg(Convert.ToString(payload["unpay"]));
                }
                else if (action == "deposit")
                {
                    // The card key is read here without a ContainsKey check, so a payload with
                    // neither key throws KeyNotFoundException and the caller gets ok false with
                    // that message. The amount key is required in the same way.
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : Convert.ToString(payload["card"]);
                    workerArgs += " --mode deposit --card " + EscapeArg(card) + " --amount " + EscapeArg(Convert.ToString(payload["amount"]));
                }
                else if (action == "charge" || action == "withdraw")
                {
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : Convert.ToString(payload["card"]);
                    workerArgs += " --mode withdraw --card " + EscapeArg(card) + " --amount " + EscapeArg(Convert.ToString(payload["amount"]));
                }
                else if (action == "block")
                {
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : Convert.ToString(payload["card"]);
                    workerArgs += " --mode block --card " + EscapeArg(card);
                }
                else if (action == "unblock")
                {
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : Convert.ToString(payload["card"]);
                    workerArgs += " --mode unblock --card " + EscapeArg(card);
                }
                else if (action == "set_discount")
                {
                    string card = payload.ContainsKey("card_number") ? Convert.ToString(payload["card_number"]) : Convert.ToString(payload["card"]);
                    // discount_code is preferred over discount. A missing discount key throws in
                    // the same way as a missing card.
                    string disc = payload.ContainsKey("discount_code") ? Convert.ToString(payload["discount_code"]) : Convert.ToString(payload["discount"]);
                    workerArgs += " --mode set_discount --card " + EscapeArg(card) + " --discount " + EscapeArg(disc);
                }
                else
                {
                    // Unknown actions are rejected before any process starts.
                    return serializer.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", "Unknown action: " + action } });
                }

                // Both streams are redirected so they can be read back. The working directory is
                // the application directory, which is the same folder that holds the worker.
                var psi = new ProcessStartInfo
                {
                    FileName = workerPath,
                    Arguments = workerArgs,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = _appDir
                };

                using (var process = Process.Start(psi))
                {
                    // Both streams are read in the background, so a full stderr pipe cannot block
                    // the worker, and the 30-second limit bounds how long the worker can run.
                    var outputRead = process.StandardOutput.ReadToEndAsync();
                    var errorRead = process.StandardError.ReadToEndAsync();
                    // The outer catch handles this timeout exception and returns it as ok false
                    // with its message.
                    if (!process.WaitForExit(30000)) throw new System.TimeoutException("CscSyncWorker did not finish in 30 s");
                    // Result blocks until each stream has been read to its end.
                    string output = outputRead.Result;
                    string error = errorRead.Result;

                    output = output.Trim();
                    // Anything the worker prints before its first brace is dropped. The rest is
                    // returned as it is, without being parsed or checked.
                    int jsonStart = output.IndexOf('{');
                    if (jsonStart >= 0)
                    {
                        return output.Substring(jsonStart);
                    }
                    // When there is no brace, the raw text is wrapped instead, with ok true only
                    // when the exit code is 0.
                    return serializer.Serialize(new Dictionary<string, object> { { "ok", process.ExitCode == 0 }, { "output", output }, { "error", error } });
                }
            }
            catch (Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                // A new serializer is made here because the one declared in the try block is out
                // of scope.
                return serializer.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } });
            }
        }
    }
}
