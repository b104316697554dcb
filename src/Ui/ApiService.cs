/*
 * Declares the asynchronous service contract the panel calls, where every request returns a Reply,
 * along with token flags and the list of states the panel can show.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui {

    public interface ICamApi {
        bool IsReal { get; }
        bool HasToken { get; }
        Task<Reply> StartLink(string code, string label);
        Task<Reply> Claim(string code);
        Task<Reply> Me();
        Task<Reply> Quote(int target);
        Task<Reply> ExportStart(int source, int target);
        /// <summary>
        /// ExportDone reports per-key counts as a string-to-long map, together with the job id and
        /// a content hash string.
        /// </summary>
        Task<Reply> ExportDone(string jobId, IDictionary<string, long> counts, string contentSha256);
        Task<Reply> ExportFail(string jobId);
        Task<Reply> BuildStart(string ticket, string contentSha256);
        Task<Reply> BuildDone(string jobId, JObject summary);
        Task<Reply> SignOut();
        void ForgetToken();
    }

    public enum PanelState { Loading, SignedOut, Waiting, Offline, Export, Exporting, Saved, Credits, Build, Building }
}
