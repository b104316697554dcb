// Stands in for the account service (sign-in, credits, jobs), which can't be had here.
// It keeps its state in memory and answers unpaid: an account with no credits and no plan, a
// price that is not covered, and ExportDone refused with the reason "credits".
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui
{
    public class CamApiStandIn : ICamApi
    {
        // What one export costs, in credits, for any target.
        public const int Cost = 10;

        private readonly object gate = new object();
        private string token;
        private string pendingCode;
        private int credits;
        private int nextJob;
        // Open jobs by id: "export" or "build".
        private readonly Dictionary<string, string> jobs = new Dictionary<string, string>();
        // The content hash each ticket was issued for.
        private readonly Dictionary<string, string> tickets = new Dictionary<string, string>();

        public bool IsReal { get { return false; } }
        public bool HasToken { get { lock (gate) return token != null; } }

        private static Task<Reply> Ok(JObject o)
        {
            o["ok"] = true;
            return Task.FromResult(new Reply(o));
        }

        private static Task<Reply> No(string reason, JObject o = null)
        {
            o = o ?? new JObject();
            o["ok"] = false;
            o["reason"] = reason;
            return Task.FromResult(new Reply(o));
        }

        public Task<Reply> StartLink(string code, string label)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(code)) return No("error");
                pendingCode = code;
                return Ok(new JObject { ["status"] = "waiting" });
            }
        }

        // The browser step is taken as done at the first claim of the code just started.
        public Task<Reply> Claim(string code)
        {
            lock (gate)
            {
                if (pendingCode == null || code != pendingCode) return No("expired");
                pendingCode = null;
                token = Guid.NewGuid().ToString("N");
                return Ok(new JObject { ["status"] = "linked" });
            }
        }

        public Task<Reply> Me()
        {
            lock (gate)
            {
                if (token == null) return No("signin");
                return Ok(new JObject { ["email_hint"] = "s***@example.com", ["credits"] = credits, ["pro"] = false });
            }
        }

        public Task<Reply> Quote(int target)
        {
            lock (gate)
            {
                if (token == null) return No("signin");
                return Ok(new JObject
                {
                    ["target"] = target, ["cost"] = Cost, ["credits"] = credits, ["pro"] = false, ["pro_left"] = 0,
                    ["paid_with"] = "credits", ["enough"] = credits >= Cost
                });
            }
        }

        private string Open(string kind)
        {
            string id = kind + "-" + (++nextJob);
            jobs[id] = kind;
            return id;
        }

        private bool IsOpen(string id, string kind)
        {
            string k;
            return id != null && jobs.TryGetValue(id, out k) && k == kind;
        }

        public Task<Reply> ExportStart(int source, int target)
        {
            lock (gate)
            {
                if (token == null) return No("signin");
                return Ok(new JObject { ["job_id"] = Open("export") });
            }
        }

        // Takes the credits and closes the job; without enough credits the job stays open.
        public Task<Reply> ExportDone(string jobId, IDictionary<string, long> counts, string contentSha256)
        {
            lock (gate)
            {
                if (token == null) return No("signin");
                if (!IsOpen(jobId, "export")) return No("error");
                if (credits < Cost) return No("credits", new JObject { ["credits"] = credits, ["cost"] = Cost });
                credits -= Cost;
                jobs.Remove(jobId);
                string ticket = Guid.NewGuid().ToString("N");
                tickets[ticket] = contentSha256;
                return Ok(new JObject { ["ticket"] = ticket, ["cost"] = Cost, ["credits_left"] = credits, ["paid_with"] = "credits" });
            }
        }

        public Task<Reply> ExportFail(string jobId)
        {
            lock (gate)
            {
                if (!IsOpen(jobId, "export")) return No("error");
                jobs.Remove(jobId);
                return Ok(new JObject());
            }
        }

        // A ticket this service issued answers with the hash it was issued for, so the panel can
        // tell a changed file. Any other ticket gets no hash.
        public Task<Reply> BuildStart(string ticket, string contentSha256)
        {
            lock (gate)
            {
                if (token == null) return No("signin");
                var o = new JObject { ["job_id"] = Open("build") };
                string issued;
                if (ticket != null && tickets.TryGetValue(ticket, out issued)) o["content_sha256"] = issued;
                return Ok(o);
            }
        }

        public Task<Reply> BuildDone(string jobId, JObject summary)
        {
            lock (gate)
            {
                if (!IsOpen(jobId, "build")) return No("error");
                jobs.Remove(jobId);
                return Ok(new JObject());
            }
        }

        public Task<Reply> SignOut()
        {
            ForgetToken();
            return Ok(new JObject());
        }

        public void ForgetToken()
        {
            lock (gate) { token = null; pendingCode = null; }
        }
    }
}
