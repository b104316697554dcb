using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui
{
    /// <summary>
    /// One answer of the account service: {"ok": true, ...} or {"ok": false, "reason": "..."}.
    /// </summary>
    public class Reply
    {
        public readonly JObject Raw;
        public readonly bool Ok;
        public readonly string Reason;

        public Reply(JObject raw)
        {
            Raw = raw ?? new JObject();
            Ok = Raw["ok"] != null && Raw["ok"].Type == JTokenType.Boolean && (bool)Raw["ok"];
            Reason = Str("reason");
        }

        // A missing or null field reads as null.
        public string Str(string key)
        {
            var t = Raw[key];
            return t == null || t.Type == JTokenType.Null ? null : (string)t;
        }

        public int Int(string key, int or = 0)
        {
            var t = Raw[key];
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (int)t : or;
        }

        public bool Bool(string key)
        {
            var t = Raw[key];
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }
    }

    public class Account
    {
        public string EmailHint;
        public int Credits;
        public bool Pro;

        public static Account From(Reply r)
        {
            return new Account { EmailHint = r.Str("email_hint"), Credits = r.Int("credits"), Pro = r.Bool("pro") };
        }
    }

    /// <summary>The price of one export to a target version, with the balance it is paid from.</summary>
    public class Quote
    {
        public int Target;
        public int Cost;
        public int Credits;
        public bool Pro;
        public int ProLeft;
        /// <summary>"pro" when the plan covers it, else "credits".</summary>
        public string PaidWith;
        public bool Enough;

        public static Quote From(Reply r)
        {
            return new Quote
            {
                Target = r.Int("target"), Cost = r.Int("cost"), Credits = r.Int("credits"),
                Pro = r.Bool("pro"), ProLeft = r.Int("pro_left"), PaidWith = r.Str("paid_with"),
                Enough = r.Bool("enough")
            };
        }
    }

    /// <summary>One line of feedback. Kind is "error", "ok", "warn" or, when null, plain info.</summary>
    public class Banner
    {
        public string Kind;
        public string Text;
        public string ActionText;
        public Action Action;
    }

    public class JobResult
    {
        public bool Ok;
        public bool Cancelled;
        public string Error;
        /// <summary>Export: elements carried per kind.</summary>
        public Dictionary<string, long> Counts;
        /// <summary>Build: the tally per category, as ReportData.From reads it.</summary>
        public JObject Made;
        public double Seconds;
    }

    /// <summary>The document open in Revit, as the panel shows it.</summary>
    public class ModelInfo
    {
        public bool Exists;
        public string Name;
        public string Path;
        public long Bytes;
        public bool IsFamily;
    }

    /// <summary>
    /// The few choices kept between runs, in settings.json under the user's app-data folder.
    /// </summary>
    public static class Settings
    {
        private static readonly object gate = new object();
        private static JObject data;

        private static string File
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RenlaVio", "settings.json");
            }
        }

        // The file is read once. A missing or broken file reads as no settings.
        private static JObject Data
        {
            get
            {
                if (data != null) return data;
                try { data = JObject.Parse(System.IO.File.ReadAllText(File)); } catch { data = new JObject(); }
                return data;
            }
        }

        // A failed write is dropped: the value still holds for this run.
        private static void Set(string key, JToken value)
        {
            lock (gate)
            {
                Data[key] = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(File));
                    System.IO.File.WriteAllText(File, Data.ToString());
                }
                catch { }
            }
        }

        /// <summary>The Revit version last picked to export to, 0 when none.</summary>
        public static int LastTarget
        {
            get { var t = Data["last_target"]; return t != null && t.Type == JTokenType.Integer ? (int)t : 0; }
            set { Set("last_target", value); }
        }

        /// <summary>The newest version the user has been told about, null when none.</summary>
        public static string UpdateTold
        {
            get { var t = Data["update_told"]; return t != null && t.Type == JTokenType.String ? (string)t : null; }
            set { Set("update_told", value); }
        }
    }
}
