/*
 * Declares what the UI needs from the host: cancellable export and build jobs that report stage
 * text, element display, model info with change notice, and shell opening.
 */
using System;
using System.Threading.Tasks;

namespace Cam.Downgrade.Ui {

    public interface IRevitHost {
        Task<JobResult> Export(string jsonPath, Action<string> stage, Func<bool> cancel);
        Task<JobResult> Build(string jsonPath, string rvtPath, Action<string> stage, Func<bool> cancel);
        void Show(string modelPath, long[] ids, string viewName);
        int RevitVersion { get; }
        ModelInfo Model { get; }
        event Action ModelChanged;
        void OpenUrl(string url); void ShowInFolder(string path);
    }
}
