// STAND-IN: a small local replacement for CscSyncWorker.exe together with the CardServ card server
// behind it. It is not the real worker: the card server's data is one JSON file, cardbase.json, in
// the working folder (the service's folder), and every run logs in with the operator user and
// password kept there. Written from the calls in WebRepSyncService alone.
//   export:     --server H --port P --user U --pwd W --out DIR
//   operations: --server H --port P --user U --pwd W --mode status|get_card|upsert_card|deposit|withdraw|block|unblock|set_discount ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CscSyncWorker
{
    public static class Program
    {
        private const string BaseFile = "cardbase.json";
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Worker flag -> card field, for upsert_card. Alias flags name the same field.
        private static readonly Dictionary<string, string> _fieldFlags = new Dictionary<string, string>
        {
            { "holder", "holder" }, { "folder", "folder_id" }, { "tel1", "tel1" }, { "phone", "tel1" }, { "tel2", "tel2" },
            { "email", "email" }, { "deposit", "balance" }, { "bonus", "bonus" }, { "comment", "ext_info" },
            { "expired", "stop_date" }, { "startdate", "start_date" }, { "birthday", "birthday" }, { "female", "female" },
            { "paylimit", "pay_limit" }, { "discount", "discount_code" }, { "address", "address" }, { "locked", "is_locked" },
            { "whylocked", "why_locked" }, { "seize", "seize" }, { "unpay", "unpay" }
        };
        private static readonly string[] _numberFields = { "folder_id", "balance", "bonus", "female", "pay_limit", "discount_code", "seize", "unpay" };

        public static int Main(string[] args)
        {
            var opts = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                opts[args[i].TrimStart('-')] = args[i + 1];
            string mode = Get(opts, "mode");

            var cardBase = LoadBase();
            string user = Get(opts, "user") ?? "";
            if (user != (string)cardBase["user"] || (Get(opts, "pwd") ?? "") != (string)cardBase["password"])
                return Fail(mode, $"Login failed for user '{user}' on {Get(opts, "server")}:{Get(opts, "port")}");

            if (mode == null)
                return Export(cardBase, opts);

            try
            {
                var result = Run(mode, cardBase, opts);
                bool ok = (bool)result["ok"];
                if (ok) SaveBase(cardBase);
                Console.WriteLine(_serializer.Serialize(result));
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                return Fail(mode, ex.Message);
            }
        }

        private static Dictionary<string, object> Run(string mode, Dictionary<string, object> cardBase, Dictionary<string, string> opts)
        {
            var cards = (List<object>)cardBase["cards"];
            if (mode == "status")
                return new Dictionary<string, object> { { "ok", true }, { "server", Get(opts, "server") + ":" + Get(opts, "port") }, { "cards", cards.Count } };

            string number = Get(opts, "card");
            if (string.IsNullOrEmpty(number)) return Error("card number is required");
            var card = cards.Cast<Dictionary<string, object>>().FirstOrDefault(c => (string)c["card"] == number);

            if (mode == "upsert_card")
            {
                bool created = card == null;
                if (created)
                {
                    card = new Dictionary<string, object>
                    {
                        { "card", number }, { "holder", "" }, { "folder_id", 0 }, { "female", -1 }, { "pay_limit", 0 }, { "start_date", "" },
                        { "stop_date", "" }, { "birthday", "" }, { "discount_code", 0 }, { "bonus", 0 }, { "balance", 0 }, { "tel1", "" },
                        { "tel2", "" }, { "email", "" }, { "address", "" }, { "ext_info", "" }, { "is_locked", false }, { "why_locked", "" },
                        { "seize", 0 }, { "unpay", 0 }
                    };
                    cards.Add(card);
                }
                foreach (var flag in _fieldFlags.Where(f => opts.ContainsKey(f.Key)))
                {
                    string value = opts[flag.Key];
                    if (flag.Value == "is_locked") card["is_locked"] = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (_numberFields.Contains(flag.Value)) card[flag.Value] = Number(value);
                    else card[flag.Value] = value;
                }
                return new Dictionary<string, object> { { "ok", true }, { "card", number }, { "created", created } };
            }

            if (card == null) return Error("card not found");
            if (mode == "get_card")
                return new Dictionary<string, object>(card) { { "ok", true } };
            if (mode == "deposit" || mode == "withdraw")
            {
                decimal amount = Number(Get(opts, "amount"));
                if (amount <= 0) return Error("amount must be greater than 0");
                if ((bool)card["is_locked"]) return Error("card is locked");
                decimal balance = Convert.ToDecimal(card["balance"]);
                if (mode == "withdraw" && amount > balance + Convert.ToDecimal(card["pay_limit"]))
                    return Error($"insufficient funds: balance {balance}, pay limit {card["pay_limit"]}");
                balance += mode == "deposit" ? amount : -amount;
                card["balance"] = balance;
                ((List<object>)cardBase["transactions"]).Add(new Dictionary<string, object>
                {
                    { "card", number }, { "type", mode }, { "amount", amount }, { "balance", balance }, { "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                });
                return new Dictionary<string, object> { { "ok", true }, { "card", number }, { "balance", balance } };
            }
            if (mode == "block" || mode == "unblock")
            {
                card["is_locked"] = mode == "block";
                return new Dictionary<string, object> { { "ok", true }, { "card", number }, { "is_locked", card["is_locked"] } };
            }
            if (mode == "set_discount")
            {
                card["discount_code"] = Number(Get(opts, "discount"));
                return new Dictionary<string, object> { { "ok", true }, { "card", number }, { "discount_code", card["discount_code"] } };
            }
            return Error("unknown mode: " + mode);
        }

        private static int Export(Dictionary<string, object> cardBase, Dictionary<string, string> opts)
        {
            string outDir = Get(opts, "out");
            if (string.IsNullOrEmpty(outDir)) return Fail(null, "--out is required");
            Directory.CreateDirectory(outDir);

            var folders = ((List<object>)cardBase["folders"]).Cast<Dictionary<string, object>>().ToList();
            var foldersList = folders.Select(f => new Dictionary<string, object>
            {
                { "id", f["id"] }, { "name", f["name"] }, { "fullPath", FullPath(folders, f) }, { "deleted", f.ContainsKey("deleted") && (bool)f["deleted"] }
            }).ToList();
            var cards = (List<object>)cardBase["cards"];
            var transactions = (List<object>)cardBase["transactions"];
            var summary = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "accounts", cards.Count }, { "folders", foldersList.Count },
                { "transactions", transactions.Count }, { "foldersList", foldersList }
            };
            File.WriteAllText(Path.Combine(outDir, "folders.json"), _serializer.Serialize(foldersList), Encoding.UTF8);
            File.WriteAllText(Path.Combine(outDir, "cards.json"), _serializer.Serialize(cards), Encoding.UTF8);
            File.WriteAllText(Path.Combine(outDir, "transactions.json"), _serializer.Serialize(transactions), Encoding.UTF8);
            File.WriteAllText(Path.Combine(outDir, "last_summary.json"), _serializer.Serialize(summary), Encoding.UTF8);
            Console.WriteLine($"Exported {cards.Count} cards, {foldersList.Count} folders, {transactions.Count} transactions");
            return 0;
        }

        private static string FullPath(List<Dictionary<string, object>> folders, Dictionary<string, object> folder)
        {
            var parent = folder.ContainsKey("parent") ? folders.FirstOrDefault(f => f != folder && Convert.ToString(f["id"]) == Convert.ToString(folder["parent"])) : null;
            return parent == null ? (string)folder["name"] : FullPath(folders, parent) + "\\" + folder["name"];
        }

        private static Dictionary<string, object> LoadBase()
        {
            var cardBase = File.Exists(BaseFile)
                ? _serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(BaseFile, Encoding.UTF8))
                : new Dictionary<string, object>();
            if (!cardBase.ContainsKey("user")) cardBase["user"] = "Operator";
            if (!cardBase.ContainsKey("password")) cardBase["password"] = "1";
            if (!cardBase.ContainsKey("folders"))
                cardBase["folders"] = new List<object> { new Dictionary<string, object> { { "id", 0 }, { "name", "Root" }, { "deleted", false } } };
            foreach (string list in new[] { "folders", "cards", "transactions" })
                cardBase[list] = cardBase.ContainsKey(list) ? ((System.Collections.IEnumerable)cardBase[list]).Cast<object>().ToList() : new List<object>();
            return cardBase;
        }

        private static void SaveBase(Dictionary<string, object> cardBase)
        {
            File.WriteAllText(BaseFile, _serializer.Serialize(cardBase), Encoding.UTF8);
        }

        private static decimal Number(string value)
        {
            return decimal.Parse((value ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Get(Dictionary<string, string> opts, string key)
        {
            return opts.ContainsKey(key) ? opts[key] : null;
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", message } };
        }

        private static int Fail(string mode, string message)
        {
            if (mode != null) Console.WriteLine(_serializer.Serialize(Error(message)));
            else Console.Error.WriteLine(message);
            return 1;
        }
    }
}
