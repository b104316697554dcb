/*
 * Runs the add-in panel as a set of screens: signed out, waiting for browser sign-in, loading,
 * offline, export, progress, saved, credits or retry, and build. Each Render method calls Clear to
 * set State and empty the body, then adds new elements built from fields such as Acct, QuoteNow,
 * Note, Target and CamxPath, so every screen is redrawn from scratch. Export asks the server for a
 * job, has the host write a JSON interchange file, hashes it, and finalizes with the server to get
 * a ticket. It then packs the ticket and JSON into a .camx next to the model. Build unpacks a
 * .camx, checks its hash against the server, has the host build a model, and opens a report. Async
 * flows drop stale results by checking the signinRun counter, comparing the target they asked
 * about, or checking State after each await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace Cam.Downgrade.Ui
{
    // The whole panel, one state at a time. Re-rendering rebuilds the body.
    public partial class PanelView : Border
    {
        /// <summary>
        /// Supplies the running version, the open model, export and build work, and URL and folder
        /// opening.
        /// </summary>
        private readonly IRevitHost host;
        /// <summary>
        /// Server calls. Each returns a Reply whose Ok and Reason fields decide which screen comes
        /// next.
        /// </summary>
        private readonly ICamApi api;

        /// <summary>
        /// Set only by Clear, so it always names the screen currently in the body. Busy and the
        /// export redraws read it.
        /// </summary>
        public PanelState State { get; private set; }
        public Account Acct;                // signed-in account
        public Quote QuoteNow;              // this export's price
        public string QuoteError;
        public int Target;                  // chosen Revit version
        public Banner Note;                 // one line of feedback under the tabs
        private string jobId;               // ticket being built
        private string jsonPath;            // interchange file in app work folder
        private string contentHash;         // SHA-256 over the finished JSON
        /// <summary>
        /// Per-item counts returned by a successful host export and sent with ExportDone. They are
        /// reset to null at the start of each export.
        /// </summary>
        private Dictionary<string, long> counts;
        public string SavedPath;
        public long SavedBytes;
        public string UsedLine;             // credits line on the done view
        public int CreditsShort, CostShort; // for the buy view
        public string CamxPath;             // build tab
        public CamxHeader CamxHead;
        public long CamxBytes;
        public ReportData LastReport;
        /// <summary>
        /// Set by the Cancel button and read by the host through the () =&gt; cancel callback. It
        /// is also checked between server steps. Because it is volatile, a read on another thread
        /// sees the latest write.
        /// </summary>
        private volatile bool cancel;
        /// <summary>
        /// The live progress view. Clear nulls it for every non-progress screen, and the export and
        /// build paths null it when they leave the progress screen.
        /// </summary>
        private ProgressView prog;
        /// <summary>
        /// Generation number for sign-in. SignIn and RenderSignedOut both increment it, so any
        /// older polling loop sees a different value after its next await and returns without
        /// drawing.
        /// </summary>
        private int signinRun;
        public string Tab = "export";       // the tab you want, survives a state switch

        /// <summary>
        /// Holds the whole screen. Clear empties it, and Add appends to it in order.
        /// </summary>
        private readonly StackPanel body = new StackPanel();

        // ---- struct --------------------------------------------------------

        public PanelView(IRevitHost host, ICamApi api)
        {
            this.host = host;
            this.api = api;

            Background = C.Panel;
            SetTextDefaults(this);

            body.Margin = new Thickness(16, 14, 16, 16);
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = body, Focusable = false
            };
            // The update bar is docked on top and the scroll viewer is added last, so
            // LastChildFill gives the scroller all the remaining height.
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(updateBar, Dock.Top);
            dock.Children.Add(updateBar);
            dock.Children.Add(scroll);
            Child = dock;

            // Restores the last chosen target version. LoadQuote and RenderExport replace it if it
            // is not in Targets.
            Target = Settings.LastTarget;
            // A model change redraws only the Export screen, so a progress, saved or build screen
            // is left alone.
            host.ModelChanged += () => { if (State == PanelState.Export) RenderExport(); };

            // The checker may fire on a background thread, so the line is shown through the dispatcher.
            Action changed = () =>
            {
                // Any exception from queuing the call is swallowed, so the checker's thread is
                // never affected by the panel.
                try { Dispatcher.BeginInvoke(new Action(ShowUpdateLine)); } catch { }
            };
            // Subscribes to the static event only while loaded, and unsubscribes on Unloaded, so a
            // panel that is no longer shown is not called. ShowUpdateLine runs again on load to
            // pick up an answer that came while unloaded.
            Loaded += (s, e) => { UpdateCheck.Changed += changed; ShowUpdateLine(); };
            Unloaded += (s, e) => { UpdateCheck.Changed -= changed; };
            ShowUpdateLine();   // in case the answer landed before the panel drew
        }

        // The one line under the header: the newer version, with links to look at it.
        private readonly Border updateBar = new Border { Visibility = Visibility.Collapsed };
        /// <summary>
        /// True only after ShowUpdateLine found a known version newer than the current one.
        /// </summary>
        public bool UpdateLineShown { get { return updateBar.Visibility == Visibility.Visible; } }

        /// <summary>
        /// Rebuilds the bar's whole content on every call, so repeated calls with the same info
        /// just redraw the same line.
        /// </summary>
        private void ShowUpdateLine()
        {
            var info = UpdateCheck.Known;
            // With no answer yet, or an answer that is not newer, the bar is collapsed and takes
            // no space in the dock.
            if (info == null || !UpdateCheck.IsNewer(info.Version, UpdateCheck.Current))
            {
                updateBar.Visibility = Visibility.Collapsed;
                return;
            }

            var text = U.T("", 11.5, null, C.NextInk, wrap: true);
            text.Inlines.Add(new Run("Version " + info.Version + " is out.") { FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new Run("   "));
            // The release notes window gets a callback, so its own links also open through the
            // host.
            text.Inlines.Add(U.LinkRun("What's new",
                () => UpdateWindow.ShowOne(info, u => host.OpenUrl(u))));
            text.Inlines.Add(new Run("   "));
            // The download URL is passed through UpdateCheck.SafeUrl before the host opens it.
            text.Inlines.Add(U.LinkRun("Download",
                () => host.OpenUrl(UpdateCheck.SafeUrl(info.Url))));

            // The first column is auto-sized for the 7×7 accent dot, and the star column lets the
            // text wrap in the remaining width.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new Border
            {
                Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = C.Accent,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            updateBar.Child = row;
            updateBar.Background = C.AccentSoft;
            updateBar.BorderBrush = C.AccentLine;
            updateBar.BorderThickness = new Thickness(0, 0, 0, 1);
            updateBar.Padding = new Thickness(16, 7, 12, 7);
            updateBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets inherited text properties on the root, so every descendant TextBlock without its
        /// own values uses this font, size 12 and ink colour.
        /// </summary>
        private static void SetTextDefaults(FrameworkElement e)
        {
            TextElement.SetFontFamily(e, U.Font);
            TextElement.SetFontSize(e, 12);
            TextElement.SetForeground(e, C.Ink);
        }

        // ---- version list --------------------------------------------------

        private int Running { get { return host.RevitVersion; } }
        /// <summary>
        /// Lists every version from 2022 up to one below the running Revit. For example, running
        /// 2025 gives count 3 and returns 2022, 2023, 2024; running 2022 gives an empty list.
        /// </summary>
        public List<int> Targets
        {
            get
            {
                // Math.Max keeps the count at zero for a version at or below 2022, because
                // Enumerable.Range throws on a negative count.
                var count = Math.Max(0, Running - 2022);
                return Enumerable.Range(2022, count).ToList();
            }
        }

        // Opening the panel while an export or a build is still running must not restart it.
        public bool Busy { get { return State == PanelState.Exporting || State == PanelState.Building; } }

        /// <summary>
        /// Public entry points do the same as the on-screen buttons.
        /// </summary>
        public void ClickExport() { ExportNow(); }
        public void ClickBuild() { BuildNow(); }
        // Stop button: stop after the current step.
        public void ClickCancel()
        {
            // Does nothing once prog is Locked, which ExportNow sets at the pack stage just before
            // server finalize. From then on the export can only finish, or go to the credits or
            // retry screen.
            if (prog != null && !prog.Locked) { cancel = true; prog.Cancelling(); }
        }

        public void ClickSignIn() { SignIn(); }

        // Draws a screen first and then asks who this is, so opening the panel never leaves a blank.
        public async Task Start()
        {
            // Without a stored token the sign-in screen shows right away, with no network call.
            if (!api.HasToken)
            {
                RenderSignedOut();
                return;
            }
            // The loading screen is drawn before the await, so the panel shows something while the
            // account request runs.
            RenderLoading();
            await RefreshAccount();
        }

        // ---- api frames ----------------------------------------------------

        private async Task RefreshAccount()
        {
            // A thrown exception means the server could not be reached, so the offline screen
            // shows the exception text with a Try again button.
            Reply r;
            try { r = await api.Me(); }
            catch (Exception ex) { RenderOffline(ex.Message); return; }

            if (!r.Ok)
            {
                // "signin" means the stored token was rejected. Any other reason becomes an
                // offline screen with the reason's message text.
                if (r.Reason == "signin") RenderSignedOut(new Banner { Text = CamApis.Say("signin") });
                else RenderOffline(CamApis.Say(r.Reason));
                return;
            }

            Acct = Account.From(r);
            // Tab survives the round trip, so a refresh returns to the tab the user was on. Only
            // the export tab needs a price, so only it loads a quote.
            if (Tab == "build") RenderBuild();
            else
            {
                RenderExport();
                await LoadQuote();
            }
        }

        // The price shown under the version picker.
        private async Task LoadQuote()
        {
            // With no older version to pick there is nothing to price, and RenderExport shows its
            // own message instead.
            if (Targets.Count == 0) return;
            // A stored target outside the list becomes 2024 when offered, otherwise the newest
            // offered. For example, running 2024 gives [2022, 2023], so Target becomes 2023.
            if (!Targets.Contains(Target))
                Target = Targets.Contains(2024) ? 2024 : Targets.Last();
            QuoteNow = null; QuoteError = null;
            // Captures the version being priced. If the user picks another version while this call
            // is out, the check after the await drops this reply and the newer call draws its own.
            int asked = Target;
            // Drawing with QuoteNow and QuoteError both null shows "..." and "Checking the price",
            // and the Export button stays disabled because enough is false.
            if (State == PanelState.Export) RenderExport();
            try
            {
                var r = await api.Quote(asked);
                if (asked != Target) return;
                if (r.Ok)
                {
                    QuoteNow = Quote.From(r);
                    // The quote carries fresh credit and Pro values, so the account chip and card
                    // show them on the next draw.
                    if (Acct != null) { Acct.Credits = QuoteNow.Credits; Acct.Pro = QuoteNow.Pro; }
                }
                else if (r.Reason == "signin")
                {
                    RenderSignedOut(new Banner { Text = CamApis.Say("signin") });
                    return;
                }
                else QuoteError = CamApis.Say(r.Reason);
            }
            catch (Exception ex) { if (asked != Target) return; QuoteError = ex.Message; }
            // Redraws only if the user is still on the export screen. A quote finishing during an
            // export does not replace the progress view.
            if (State == PanelState.Export) RenderExport();
        }

        // ---- sign in (in the browser, /revit-connect/) ---------------------

        private async void SignIn()
        {
            // Claims a new generation. Every check of run against signinRun below stops this loop
            // once another sign-in starts or the signed-out screen is drawn.
            int run = ++signinRun;
            // The code links this Revit session to the browser sign-in. The same code is sent to
            // StartLink, opened in the page, and polled with Claim.
            string code = CamApis.NewCode();
            RenderWaiting(code);
            try
            {
                // The second argument labels the session with the running Revit version.
                var start = await api.StartLink(code, "Revit " + Running);
                if (run != signinRun) return;
                if (!start.Ok) { RenderSignedOut(new Banner { Kind = "error", Text = CamApis.Say(start.Reason) }); return; }

                // The browser page is opened only after the server has accepted the code. It gets
                // the code as its query parameter.
                host.OpenUrl("https://renlavio.com/revit-connect/?c=" + code);
                // Counts consecutive claim exceptions. A successful call resets it, so only five
                // failures in a row, about ten seconds at one poll every two seconds, end the wait
                // as offline.
                int errors = 0;
                // The wait lasts ten minutes of wall-clock time. At one poll per two seconds that
                // is at most about 300 claims before the expired message.
                var until = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < until)
                {
                    await Task.Delay(2000);
                    // The user may have cancelled or restarted sign-in during the delay. Returning
                    // here keeps an old loop from drawing over the new screen.
                    if (run != signinRun) return;
                    Reply r;
                    try { r = await api.Claim(code); errors = 0; }
                    catch
                    {
                        if (++errors >= 5)
                        { RenderSignedOut(new Banner { Kind = "error", Text = CamApis.Say("offline") }); return; }
                        continue;
                    }
                    // Checked again after the claim's await for the same reason.
                    if (run != signinRun) return;
                    // Any refused claim ends the wait. A "cancelled" reason is shown in the
                    // neutral info style, and other reasons in red.
                    if (!r.Ok)
                    {
                        RenderSignedOut(new Banner
                        {
                            Kind = r.Reason == "cancelled" ? "info" : "error",
                            Text = CamApis.Say(r.Reason)
                        });
                        return;
                    }
                    // Any other status, such as still waiting, falls through and polls again after
                    // the next delay.
                    if (r.Str("status") == "linked")
                    {
                        RenderLoading();
                        await RefreshAccount();
                        return;
                    }
                }
                // Reached only when ten minutes passed without a link or a refusal.
                RenderSignedOut(new Banner { Kind = "error", Text = CamApis.Say("expired") });
            }
            catch (Exception ex)
            {
                // An exception from an older run is ignored, so it cannot replace the current
                // screen.
                if (run == signinRun) RenderSignedOut(new Banner { Kind = "error", Text = ex.Message });
            }
        }

        /// <summary>
        /// Server sign-out failures are ignored. The local account and quote are cleared and the
        /// signed-out screen is drawn either way.
        /// </summary>
        private async void SignOut()
        {
            try { await api.SignOut(); } catch { }
            Acct = null; QuoteNow = null;
            RenderSignedOut();
        }

        // ---- downgrade -----------------------------------------------------

        private async void ExportNow()
        {
            // Ignores the call while an export or build is running, or when no model is open. The
            // Export button can also be disabled for these reasons.
            if (Busy || !host.Model.Exists) return;
            // Stores the version so the next panel opens with it.
            Settings.LastTarget = Target;
            cancel = false; Note = null;
            // Clears job state from any earlier export, so Fail and Finish never act on an old job
            // id, counts or hash.
            jobId = null; counts = null; contentHash = null;

            // Target and model are captured here, so a later change of the picked version or open
            // model does not change this export.
            int target = Target;
            var model = host.Model;
            RenderProgress(true, "Exporting for Revit " + target, model.Name);
            prog.Stage("start");

            try
            {
                // The server job is opened before the host exports. A refusal here returns without
                // touching the model or writing any file.
                var start = await api.ExportStart(Running, target);
                if (!start.Ok)
                {
                    bool signin = start.Reason == "signin";
                    // A sign-in refusal goes to the signed-out screen with the sign-in message,
                    // and the passed banner is null because it is not used. Other refusals return
                    // to export with a red banner.
                    BackToExport(signin ? null : new Banner { Kind = "error", Text = CamApis.Say(start.Reason) }, signin);
                    return;
                }
                jobId = start.Str("job_id");
                // Cancel checked between the server step and the host step. Fail closes the job
                // just opened, so no credit is charged.
                if (cancel) { await Fail(); BackToExport(new Banner { Text = "Export cancelled. No credits used." }); return; }

                // A new GUID name in the local work folder keeps each export's interchange file
                // separate.
                jsonPath = Path.Combine(WorkDir(), Guid.NewGuid().ToString("N") + ".json");
                // The stage callback checks prog for null because the progress view can be cleared
                // while the host is still reporting. The cancel predicate lets the host stop
                // between its own steps.
                var res = await host.Export(jsonPath,
                    stage => { if (prog != null) prog.Stage(stage); },
                    () => cancel);

                // Both the cancelled and failed cases close the server job and delete the partial
                // JSON before returning to the export screen.
                if (res.Cancelled)
                {
                    await Fail(); Cleanup();
                    BackToExport(new Banner { Text = "Export cancelled. No credits used." });
                    return;
                }
                if (!res.Ok)
                {
                    await Fail(); Cleanup();
                    BackToExport(new Banner { Kind = "error", Text = "Export stopped: " + res.Error + " No credits used." });
                    return;
                }
                counts = res.Counts;
                string jp = jsonPath;
                // Hashing runs on the thread pool. It uses the local copy jp, so a later Cleanup
                // or new export resetting jsonPath cannot change the file being hashed.
                contentHash = await Task.Run(() => CamApis.Sha256File(jp));

                // From the pack stage the progress is locked, so the Cancel button and ClickCancel
                // do nothing while the server finalizes.
                prog.Stage("pack");
                prog.Locked = true;
                await Finish(target, model);
            }
            catch (Exception ex)
            {
                await Fail(); Cleanup();
                BackToExport(new Banner { Kind = "error", Text = "Export stopped: " + ex.Message + " No credits used." });
            }
        }

        // Server finalize, then write the .camx. A credit or file failure can retry.
        private async Task Finish(int target, ModelInfo model)
        {
            Reply done;
            // A network failure keeps the job and the JSON file, so the retry screen can call
            // Finish again without a new export.
            try { done = await api.ExportDone(jobId, counts, contentHash); }
            catch (Exception ex) { RenderRetry(ex.Message, target, model); return; }
            if (!done.Ok)
            {
                // Lack of credits keeps the job open. The server's current credits and the
                // export's cost are stored for the credits screen, for example "needs 5 credits.
                // You have 2".
                if (done.Reason == "credits")
                {
                    CreditsShort = done.Int("credits", 0);
                    CostShort = done.Int("cost", 0);
                    RenderCredits(target, model);
                }
                else if (done.Reason == "setup" || done.Reason == "error")
                    RenderRetry(CamApis.Say(done.Reason), target, model);
                else if (done.Reason == "signin")
                {
                    // This path and the one below close the server job and delete the interchange
                    // file, so the user has to export again.
                    await Fail(); Cleanup(); RenderSignedOut(new Banner { Kind = "error", Text = "Please sign in again, then export again. No credits were used." });
                }
                else
                {
                    await Fail(); Cleanup(); BackToExport(new Banner { Kind = "error", Text = CamApis.Say(done.Reason) });
                }
                return;
            }
            var ticket = done.Str("ticket");
            // A success reply without a ticket cannot be packed, so it goes to the retry screen
            // with the generic error message.
            if (string.IsNullOrEmpty(ticket)) { RenderRetry(CamApis.Say("error"), target, model); return; }
            // The credit count is updated only when the reply carries credits_left, so a reply
            // without it leaves the chip as it was.
            if (Acct != null && done.Raw["credits_left"] != null)
                Acct.Credits = done.Int("credits_left", 0);
            // Pro payment gets a fixed line. Otherwise the line uses cost and remaining credits,
            // so cost 3 and credits_left 7 give "3 credits used. 7 left.".
            UsedLine = done.Str("paid_with") == "pro"
                ? "Paid with your Pro plan."
                : string.Format("{0} credits used. {1} left.", done.Int("cost", 0), done.Int("credits_left", 0));

            // bring the progress back if another screen took its place
            if (State != PanelState.Exporting)
                RenderProgress(true, "Exporting for Revit " + target, model.Name, "pack");

            // Next to the model when that folder can be written, otherwise the user's Documents
            // folder.
            string dir = OutDir(model);
            string camx = Path.Combine(dir, Camx.ExportName(model.Name, target));
            // The header records both Revit versions and the server ticket that a later build
            // sends back. Created uses the round-trip "o" format in UTC.
            var head = new CamxHeader
            {
                SourceVersion = Running, TargetVersion = target,
                Ticket = ticket, Model = model.Name,
                Created = DateTime.UtcNow.ToString("o")
            };
            try
            {
                // Local copy for the lambda, so the packing task reads this export's path even if
                // the field changes.
                string json = jsonPath;
                await Task.Run(() => Camx.Write(camx, head, json));
            }
            catch (Exception ex)
            {
                // A write failure keeps the job and the JSON, so Try again on the retry screen can
                // pack again.
                RenderRetry("The .camx file could not be saved: " + ex.Message, target, model);
                return;
            }

            // The interchange file is deleted only after the .camx is written. Every earlier
            // failure path either keeps it for a retry or deletes it along with closing the job.
            Cleanup();
            SavedPath = camx;
            // Read back from disk to show the saved size on the saved screen.
            SavedBytes = new FileInfo(camx).Length;
            RenderSaved(target);
        }

        /// <summary>
        /// Closes the current server job. It is a no-op without a job, and server errors are
        /// ignored. Clearing jobId makes a second call do nothing.
        /// </summary>
        private async Task Fail()
        {
            if (jobId == null) return;
            try { await api.ExportFail(jobId); } catch { }
            jobId = null;
        }

        /// <summary>
        /// Deletes the interchange file, ignoring any error. Nulling the path keeps a later call
        /// from deleting again.
        /// </summary>
        private void Cleanup()
        {
            try { if (jsonPath != null) File.Delete(jsonPath); } catch { }
            jsonPath = null;
        }

        /// <summary>
        /// Drops the progress view and either shows sign-in or returns to the export screen with
        /// the banner. LoadQuote is started without awaiting, so the price refreshes after the
        /// screen is drawn.
        /// </summary>
        private void BackToExport(Banner b, bool signin = false)
        {
            prog = null;
            if (signin) RenderSignedOut(new Banner { Kind = "error", Text = CamApis.Say("signin") });
            else { Note = b; RenderExport(); LoadQuote(); }
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, so every call returns a
        /// usable folder under local application data.
        /// </summary>
        private static string WorkDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenlaVio", "work");
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Save next to the model, like Save does, unless that folder is not writable.
        private static string OutDir(ModelInfo m)
        {
            try
            {
                string folder = string.IsNullOrEmpty(m.Path) ? null : Path.GetDirectoryName(m.Path);
                if (folder != null && Directory.Exists(folder))
                {
                    string probe = Path.Combine(folder, ".cam_write_test");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return folder;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        // ---- build ---------------------------------------------------------

        private void Browse()
        {
            // Only .camx files are offered.
            var dlg = new OpenFileDialog { Filter = "RenlaVio file (*.camx)|*.camx", Title = "Pick the .camx file" };
            // Starts the dialog in the folder of the previous pick. A path that cannot be parsed
            // leaves the default folder.
            if (CamxPath != null) { try { dlg.InitialDirectory = Path.GetDirectoryName(CamxPath); } catch { } }
            // ShowDialog returns bool?, so both false and null mean the user closed the dialog
            // without a file.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            PickCamx(dlg.FileName);
        }

        /// <summary>
        /// Picking a file clears any earlier banner and redraws the build screen with the new
        /// header and size.
        /// </summary>
        public void PickCamx(string path)
        {
            CamxPath = path;
            CamxHead = Camx.ReadHeader(path);
            // If the size cannot be read it is stored as 0, and RenderBuild then leaves the size
            // out of the file card.
            try { CamxBytes = new FileInfo(path).Length; } catch { CamxBytes = 0; }
            Note = null;
            RenderBuild();
        }

        // The reason the Build button is off, or null. Shown under the picked file.
        public string BuildBlock(out string hint)
        {
            hint = null;
            if (CamxPath == null) return "";
            if (CamxHead == null) return "This is not a .camx file.";
            // Refuses a file whose source version is the same as or older than this Revit. For
            // example, running 2023 blocks a file from 2023 but accepts one from 2025. A source
            // version of 0 skips this check.
            if (CamxHead.SourceVersion > 0 && CamxHead.SourceVersion <= Running)
                return "This file came from Revit " + CamxHead.SourceVersion + ". Open the original model in this Revit instead.";
            // A missing ticket blocks the build only when api.IsReal is true.
            if (api.IsReal && string.IsNullOrEmpty(CamxHead.Ticket)) return CamApis.Say("ticket");
            // The hint is set only when nothing blocks. It says whether the file was made for
            // exactly this version or for an older one.
            hint = CamxHead.TargetVersion == Running
                ? "Made for Revit " + CamxHead.TargetVersion + ". It matches this Revit."
                : "Made for Revit " + CamxHead.TargetVersion + ". It will build in this Revit too.";
            return null;
        }

        private async void BuildNow()
        {
            string blocked;
            // Re-runs the same checks RenderBuild used for the button, so a public ClickBuild call
            // on a blocked file does nothing.
            if (Busy || BuildBlock(out blocked) != null) return;
            cancel = false; Note = null;
            string camx = CamxPath;
            // The output model path comes from the .camx path and the running version. It is also
            // shown on the build screen.
            string outPath = Camx.BuildPath(camx, Running);
            RenderProgress(false, "Building " + Path.GetFileName(outPath), Path.GetFileName(camx));
            prog.Stage("unpack");

            // Declared outside the try, so the finally block can delete the unpacked file on every
            // exit path, including the early returns.
            string json = null;
            try
            {
                json = Path.Combine(WorkDir(), Guid.NewGuid().ToString("N") + ".json");
                // Local copy for the two thread-pool lambdas.
                string json2 = json;
                await Task.Run(() => Camx.Unpack(camx, json2));
                string hash = await Task.Run(() => CamApis.Sha256File(json2));

                // The server gets the ticket from the header and the hash of the unpacked JSON. A
                // null ticket is sent as an empty string.
                var start = await api.BuildStart(CamxHead.Ticket ?? "", hash);
                if (!start.Ok)
                {
                    prog = null;
                    if (start.Reason == "signin") RenderSignedOut(new Banner { Kind = "error", Text = CamApis.Say("signin") });
                    else { Note = new Banner { Kind = "error", Text = CamApis.Say(start.Reason) }; RenderBuild(); }
                    return;
                }
                // The server can return the hash it recorded at export. If it differs from the
                // local hash, ignoring case because hex may differ in case, the build stops with
                // the "changed" message. An empty server hash skips the check.
                var hashSrv = start.Str("content_sha256");
                if (!string.IsNullOrEmpty(hashSrv) &&
                    !string.Equals(hashSrv, hash, StringComparison.OrdinalIgnoreCase))
                {
                    prog = null;
                    Note = new Banner { Kind = "error", Text = CamApis.Say("changed") };
                    RenderBuild();
                    return;
                }
                string buildJob = start.Str("job_id");
                // This cancel check comes before the host starts. No model has been written and no
                // server close call is made.
                if (cancel)
                {
                    // Before the first Revit step, nothing saved yet.
                    Note = new Banner { Text = "Build cancelled. Nothing was saved." };
                    prog = null;
                    RenderBuild();
                    return;
                }

                var res = await host.Build(json, outPath,
                    stage => { if (prog != null) prog.Stage(stage); },
                    () => cancel);
                // The progress view is dropped as soon as the host returns. Every outcome below
                // draws the build screen in its place.
                prog = null;

                if (res.Cancelled)
                {
                    Note = new Banner { Text = "Build cancelled. Nothing was saved. You can build again any time." };
                    RenderBuild();
                    return;
                }
                if (!res.Ok)
                {
                    Note = new Banner { Kind = "error", Text = "Build stopped: " + res.Error };
                    RenderBuild();
                    return;
                }

                // The report is kept in LastReport, so the banner's Open report link can reopen it
                // after the window is closed.
                var report = ReportData.From(res.Made, Path.GetFileName(camx), outPath, res.Seconds);
                LastReport = report;
                // The server is told the build finished, with the report's numbers. A failure is
                // ignored because the model is already saved.
                try { await api.BuildDone(buildJob, report.Numbers(res.Seconds)); } catch { }

                Note = new Banner
                {
                    Kind = "ok", Text = "Built " + Path.GetFileName(outPath) + ".",
                    ActionText = "Open report", Action = () => ShowReport(LastReport)
                };
                RenderBuild();
                // Opens the report window right away, after the build screen with the success
                // banner is drawn.
                ShowReport(report);
            }
            catch (Exception ex)
            {
                prog = null;
                Note = new Banner { Kind = "error", Text = "Build stopped: " + ex.Message };
                RenderBuild();
            }
            finally { try { if (json != null) File.Delete(json); } catch { } }
        }

        /// <summary>
        /// A null report is ignored. The panel's window becomes the owner only when it exists and
        /// is visible.
        /// </summary>
        public void ShowReport(ReportData rep)
        {
            if (rep == null) return;
            var w = new ReportWindow(rep, host);
            var owner = Window.GetWindow(this);
            if (owner != null && owner.IsVisible) w.Owner = owner;
            w.Show();
        }

        // ---- rendering -----------------------------------------------------

        private void Clear(PanelState s)
        {
            State = s;
            body.Children.Clear();
            if (prog != null) prog.StopTimers();
            if (s != PanelState.Exporting && s != PanelState.Building) prog = null;
        }

        /// <summary>
        /// The first child keeps its own margin. Each later child gets top as its top margin,
        /// keeping its left, right and bottom margins.
        /// </summary>
        private void Add(UIElement e, double top = 14)
        {
            var f = e as FrameworkElement;
            if (f != null && body.Children.Count > 0)
                f.Margin = new Thickness(f.Margin.Left, top, f.Margin.Right, f.Margin.Bottom);
            body.Children.Add(e);
        }

        // ---- shared pieces -------------------------------------------------

        // The mark, the product name in the title font, and the account chip
        private FrameworkElement Brand(bool chip = true)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var m = Mark.View(22);
            m.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(m);

            var cap = U.T("", 15, FontWeights.Bold, C.B("#13151b"));
            cap.Inlines.Add(new Run("convert"));
            cap.Inlines.Add(new Run("any") { FontWeight = FontWeights.Normal });
            cap.Inlines.Add(new Run("model"));
            cap.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cap, 1);
            row.Children.Add(cap);

            if (chip && Acct != null)
            {
                // Pro badge or credit count
                var wh = Acct.Pro ? "Pro"
                    : string.Format("{0} credit{1}", Acct.Credits, Acct.Credits == 1 ? "" : "s");
                var h = Chip(wh, Acct.Pro);
                Grid.SetColumn(h, 2);
                row.Children.Add(h);
            }
            return row;
        }

        private static FrameworkElement Chip(string text, bool solid)
        {
            var t = U.T(text, 11.5, FontWeights.SemiBold, solid ? C.White : C.Accent);
            return new Border
            {
                Child = t, CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 2, 9, 3),
                Background = solid ? C.Accent : C.AccentSoft,
                BorderBrush = solid ? C.Accent : C.AccentLine, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The small white card under the header: avatar, email, pro plan, account link
        private FrameworkElement AcctCard()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Falls back to "Signed in" when there is no account or no email hint.
            string email = (Acct != null ? Acct.EmailHint : null) ?? "Signed in";
            // The avatar letter is the first letter in the email, uppercased. A string with no
            // letters gives "", which shows as "?".
            string initial = new string(email.Where(char.IsLetter).Take(1).ToArray()).ToUpperInvariant();

            var av = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = C.B("#dfe5ff"), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = initial == "" ? "?" : initial, FontWeight = FontWeights.Bold,
                    FontSize = 11, Foreground = C.Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            g.Children.Add(av);

            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(U.T(email, 12, FontWeights.SemiBold, C.Ink));
            txt.Children.Add(U.T(Acct != null && Acct.Pro ? "Pro plan" : "Signed in", 11.5, null, C.Muted));
            Grid.SetColumn(txt, 1);
            g.Children.Add(txt);

            // Pro accounts get an account link, and others a link to buy credits.
            var link = Acct != null && Acct.Pro
                ? U.Link("Account", () => host.OpenUrl("https://renlavio.com/"), 11.5)
                : U.Link("Get credits", () => host.OpenUrl("https://renlavio.com/pricing/"), 11.5);
            link.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(link, 2);
            g.Children.Add(link);

            return U.Card(g, new Thickness(9, 7, 9, 7), 6);
        }

        /// <summary>
        /// A segmented two-tab switch. When disabled during progress and credit screens, only the
        /// current tab stays enabled so it still looks selected.
        /// </summary>
        private FrameworkElement Tabs(bool enabled)
        {
            var grid = new UniformGrid { Columns = 2 };
            foreach (var name in new[] { "export", "build" })
            {
                var r = new RadioButton
                {
                    Style = U.S("Seg"), Content = name == "export" ? "Export" : "Build",
                    GroupName = "tab" + GetHashCode(),
                    IsChecked = Tab == name, IsEnabled = enabled || Tab == name,
                    Margin = new Thickness(name == "export" ? 0 : 1.5, 0, name == "export" ? 1.5 : 0, 0)
                };
                r.Checked += (s, e) =>
                {
                    // Choosing the tab already shown does nothing. A real switch clears the banner
                    // and draws the other screen; the export tab also refreshes its price.
                    if (Tab == name) return;
                    Tab = name;
                    Note = null;
                    if (name == "build") RenderBuild();
                    else { RenderExport(); LoadQuote(); }
                };
                grid.Children.Add(r);
            }
            return new Border { Background = C.SegBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(3), Child = grid };
        }

        private static FrameworkElement H(string t)
        { return U.T(t, 15, FontWeights.SemiBold, C.B("#15171c"), wrap: true); }

        private static TextBlock Lbl(string t)
        {
            var x = U.T(t, 12, FontWeights.SemiBold, C.Ink2, wrap: true);
            x.Margin = new Thickness(0, 0, 0, 6);
            return x;
        }

        private static TextBlock Hint(string t, Brush fg = null)
        {
            var x = U.T(t, 11.5, null, fg ?? C.Muted, wrap: true);
            x.Margin = new Thickness(0, 6, 0, 0);
            return x;
        }

        private static TextBlock Fine(string t, TextAlignment a = TextAlignment.Center)
        {
            var x = U.T(t, 11.5, null, C.Muted, wrap: true);
            x.TextAlignment = a;
            return x;
        }

        // file preview card: icon block + name + sub, optional trailing control
        private static FrameworkElement FileCard(string ext, bool solid, string name, string sub, UIElement right = null)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(6),
                Background = solid ? C.Accent : C.AccentSoft,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = ext, FontFamily = U.Mono, FontWeight = FontWeights.SemiBold, FontSize = 10,
                    Foreground = solid ? C.White : C.Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            g.Children.Add(icon);

            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(U.T(name, 12, FontWeights.SemiBold, C.Ink));
            if (!string.IsNullOrEmpty(sub)) txt.Children.Add(U.T(sub, 11.5, null, C.Muted));
            Grid.SetColumn(txt, 1);
            g.Children.Add(txt);

            var fe = right as FrameworkElement;
            if (fe != null)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(fe, 2);
                g.Children.Add(fe);
            }
            return U.Card(g, new Thickness(10, 9, 10, 9), 6);
        }

        /// <summary>
        /// Kind "error", "ok" and "warn" choose red, green and amber colours. Any other kind,
        /// including null, uses the accent colours.
        /// </summary>
        private FrameworkElement BannerView(Banner b)
        {
            Brush bg = b.Kind == "error" ? C.RedSoft : b.Kind == "ok" ? C.GreenSoft
                : b.Kind == "warn" ? C.AmberSoft : C.AccentSoft;
            Brush fg = b.Kind == "error" ? C.Red : b.Kind == "ok" ? C.Green
                : b.Kind == "warn" ? C.Amber : C.NextInk;
            var t = U.T(b.Text, 12, null, fg, wrap: true);
            // A banner with ActionText gets a link after the message that runs its Action.
            if (b.ActionText != null)
            {
                t.Inlines.Add(new Run("  "));
                t.Inlines.Add(U.LinkRun(b.ActionText, b.Action, C.Accent));
            }
            return new Border { Background = bg, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Child = t };
        }

        /// <summary>
        /// Adds the small centred sign-out link that ends the export, build and offline screens.
        /// </summary>
        private void SignOutLink()
        {
            var l = U.Link("Sign out", SignOut, 11);
            l.Foreground = C.Muted;
            l.HorizontalAlignment = HorizontalAlignment.Center;
            ((Hyperlink)l.Inlines.FirstInline).Foreground = C.Faint;
            Add(l, 18);
        }

        /// <summary>
        /// Stretches a button to full width at a fixed height, 36 unless given.
        /// </summary>
        private static Button Block(Button b, double h = 36)
        {
            b.Height = h; b.FontSize = 13; b.HorizontalAlignment = HorizontalAlignment.Stretch;
            return b;
        }

        // ---- the screens ---------------------------------------------------

        public void RenderLoading()
        {
            // Drawn while the account call runs. The brand has no chip because the account is not
            // known yet.
            Clear(PanelState.Loading);
            Add(Brand(chip: false), 14);
            Add(Fine("Checking your account...", TextAlignment.Left), 20);
        }

        public void RenderOffline(string msg)
        {
            Clear(PanelState.Offline);
            Add(Brand(chip: false), 14);
            Add(BannerView(new Banner { Kind = "error", Text = msg }), 14);
            // Try again goes back through the loading screen and runs the account refresh again.
            Add(Block(U.Btn("Try again", async () => { RenderLoading(); await RefreshAccount(); })), 14);
            SignOutLink();
        }

        public void RenderSignedOut(Banner b = null)
        {
            signinRun++;   // stop any claim from an older wait
            Clear(PanelState.SignedOut);
            Add(Brand(chip: false), 14);
            if (b != null) Add(BannerView(b), 14);

            var card = new StackPanel();
            var mk = Mark.View(46);
            mk.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(mk);
            var head = U.T("Sign in with your\nRenlaVio account",
                15, FontWeights.SemiBold, null, wrap: true);
            head.TextAlignment = TextAlignment.Center;
            head.LineHeight = 20;
            head.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(head);
            var sub = U.T("Your credits and Pro plan come with you.", 12, null, C.Muted, wrap: true);
            sub.TextAlignment = TextAlignment.Center;
            sub.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(sub);
            // The button's content is replaced with text plus an external-link icon, so its empty
            // label is never shown.
            var signBtn = Block(U.Btn("", SignIn, "Primary"));
            signBtn.Margin = new Thickness(0, 12, 0, 0);
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = "Sign in", VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(U.Icon(U.Ic.Ext, 13, null, new Thickness(7, 0, 0, 0), 1.6));
            signBtn.Content = content;
            card.Children.Add(signBtn);
            var lock1 = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            lock1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            lock1.ColumnDefinitions.Add(new ColumnDefinition());
            lock1.Children.Add(U.Icon(U.Ic.Lock, 13, C.Accent, new Thickness(0, 1, 7, 0), 1.5));
            var ltxt = U.T("Sign-in opens in your browser. You never type a password in Revit.",
                11.5, null, C.Muted, wrap: true);
            Grid.SetColumn(ltxt, 1);
            lock1.Children.Add(ltxt);
            // the lock sits at the top of the two-line text
            ((FrameworkElement)lock1.Children[0]).VerticalAlignment = VerticalAlignment.Top;
            card.Children.Add(lock1);
            Add(U.Card(card, new Thickness(16, 22, 16, 18), 8), 14);

            // Creating an account uses the same browser sign-in flow as the main button.
            var create = U.Link("No account yet? Create one", SignIn, 11.5);
            create.HorizontalAlignment = HorizontalAlignment.Center;
            Add(create, 14);

            var rule = new Border { Height = 1, Background = C.Line2 };
            Add(rule, 14);

            var how = new StackPanel();
            var steps = new[]
            {
                "In the newer Revit, **Export** a copy for an older version.",
                "In the older Revit, **Build** the model from that copy.",
                "A report shows what was rebuilt and what changed."
            };
            for (int i = 0; i < steps.Length; i++)
            {
                // Rows after the first get 8 of top spacing, so the numbered steps sit evenly.
                var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                var num = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = C.SegBg, Margin = new Thickness(0, 0, 9, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = (i + 1).ToString(), FontSize = 10.5, FontWeight = FontWeights.Bold,
                        Foreground = C.B("#3a3f47"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                row.Children.Add(num);
                var t = U.Rich(steps[i], 12, C.Ink2);
                Grid.SetColumn(t, 1);
                row.Children.Add(t);
                how.Children.Add(row);
            }
            Add(how, 14);
        }

        /// <summary>
        /// Shown while SignIn polls. Its buttons reuse the same code, so reopening the page
        /// continues the same wait.
        /// </summary>
        public void RenderWaiting(string code)
        {
            Clear(PanelState.Waiting);
            Add(Brand(chip: false), 14);

            var card = new StackPanel();
            var mk = Mark.View(46);
            mk.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(mk);
            var head = U.T("Finish signing in\nin your browser",
                15, FontWeights.SemiBold, null, wrap: true);
            head.TextAlignment = TextAlignment.Center;
            head.LineHeight = 20;
            head.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(head);
            var sub = U.T("We opened renlavio.com. Sign in there and press Connect. This panel updates by itself.",
                12, null, C.Muted, wrap: true);
            sub.TextAlignment = TextAlignment.Center;
            sub.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(sub);
            var spin = Spinner(18, 2);
            spin.Margin = new Thickness(0, 14, 0, 0);
            spin.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(spin);
            var retry = Block(U.Btn("Open the page again",
                () => host.OpenUrl("https://renlavio.com/revit-connect/?c=" + code)));
            retry.Margin = new Thickness(0, 14, 0, 0);
            card.Children.Add(retry);
            Add(U.Card(card, new Thickness(16, 22, 16, 18), 8), 14);

            // Cancel draws the signed-out screen, which bumps signinRun, so the poll loop stops at
            // its next check.
            var cancel = U.Link("Cancel", () => RenderSignedOut(), 11.5);
            cancel.HorizontalAlignment = HorizontalAlignment.Center;
            Add(cancel, 14);
        }

        /// <summary>
        /// Draws from the current host model, Targets, Target and the quote fields. Export ends up
        /// enabled only for an open project with an older version and a price the account can pay.
        /// </summary>
        public void RenderExport()
        {
            Clear(PanelState.Export);
            Tab = "export";
            Add(Brand(), 14);
            Add(AcctCard(), 14);
            Add(Tabs(enabled: true), 14);
            if (Note != null) Add(BannerView(Note), 14);

            Add(H("Export for an older Revit"), 14);

            var model = host.Model;
            var f1 = new StackPanel();
            f1.Children.Add(Lbl("This model"));
            if (!model.Exists)
                f1.Children.Add(FileCard("RVT", false, "No model open", "Open a project to export it."));
            else
                f1.Children.Add(FileCard("RVT", false, model.Name,
                    "Revit " + Running + (model.Bytes > 0 ? " · " + U.Size(model.Bytes)
                    : string.IsNullOrEmpty(model.Path) ? " · not saved yet" : "")));
            if (model.IsFamily)
                f1.Children.Add(Hint("This is a family. Open a project to export it.", C.Red));
            Add(f1, 14);

            var targets = Targets;
            var wrap = new StackPanel();
            wrap.Children.Add(Lbl("Open it in"));
            // With no older version, running 2022 or below points the user to Build, and any other
            // version gets the plain message.
            if (targets.Count == 0)
                wrap.Children.Add(Hint(Running <= 2022
                    ? "There is no older Revit version to pick: Revit " + Running + " is the oldest we convert to."
                      + " Use Build to make a model from a .camx."
                    : "There is no older Revit version to pick.", C.Red));
            else
            {
                // Same correction as in LoadQuote, so the radio buttons always have one checked
                // version.
                if (!targets.Contains(Target))
                    Target = targets.Contains(2024) ? 2024 : targets.Last();
                // At most five columns. With six or more versions the rest wrap onto a second row.
                var seg = new UniformGrid { Columns = Math.Min(5, targets.Count) };
                foreach (int v in targets)
                {
                    var r = new RadioButton
                    {
                        Style = U.S("Ver"), Content = v.ToString(), GroupName = "ver" + GetHashCode(),
                        IsChecked = v == Target, Margin = new Thickness(2.5, 0, 2.5, 5)
                    };
                    // The guard skips the redraw for the button that is already the target. A new
                    // pick is saved and repriced; LoadQuote redraws the screen.
                    r.Checked += (s, e) =>
                    {
                        if (Target == v) return;
                        Target = v;
                        Settings.LastTarget = v;
                        LoadQuote();
                    };
                    seg.Children.Add(r);
                }
                // negative margin cancels the outer spacing of the version buttons
                seg.Margin = new Thickness(-2.5, 0, -2.5, -5);
                wrap.Children.Add(seg);
                wrap.Children.Add(Hint("You get a .camx file. Build it in Revit " + Target + ".", null));
            }
            Add(wrap, 14);

            var cs = new StackPanel();
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(U.T("1 downgrade", 12, FontWeights.SemiBold, null, wrap: true));
            string w; string line; Brush fg = C.Muted;
            bool enough = false;
            // The price line has four cases: quote error in red, quote loading, Pro plan, or
            // credits. enough becomes true only for Pro or when the quote says the credits cover
            // the cost.
            if (QuoteError != null) { w = ""; line = QuoteError; fg = C.Red; }
            else if (QuoteNow == null) { w = "..."; line = "Checking the price"; }
            else if (QuoteNow.PaidWith == "pro")
            {
                w = "Included"; line = "Your Pro plan covers it. " + QuoteNow.ProLeft + " left this month."; enough = true;
            }
            else
            {
                w = QuoteNow.Cost + " credits";
                enough = QuoteNow.Enough;
                // For example, 10 credits and a cost of 3 give "You have 10. You will have 7
                // after."; 2 credits give "You have 2. You need 3.".
                line = enough
                    ? "You have " + QuoteNow.Credits + ". You will have " + (QuoteNow.Credits - QuoteNow.Cost) + " after."
                    : "You have " + QuoteNow.Credits + ". You need " + QuoteNow.Cost + ".";
                if (!enough) fg = C.Red;
            }
            var want = U.T(w, 12, FontWeights.Bold, null, wrap: true);
            Grid.SetColumn(want, 1);
            grid.Children.Add(want);
            cs.Children.Add(grid);
            var lineT = U.T(line, 11.5, null, fg, wrap: true);
            lineT.Margin = new Thickness(0, 4, 0, 0);
            // Adds a buy link whenever the quote says there are not enough credits.
            if (QuoteNow != null && !QuoteNow.Enough)
            {
                lineT.Inlines.Add(new Run("  "));
                lineT.Inlines.Add(U.LinkRun("Buy credits", () => host.OpenUrl("https://renlavio.com/pricing/")));
            }
            if (QuoteError != null)
            {
                lineT.Inlines.Add(new Run("  "));
                lineT.Inlines.Add(U.LinkRun("Try again", () => LoadQuote()));
            }
            cs.Children.Add(lineT);
            // The price card is shown only when there is a version to price.
            if (targets.Count > 0)
                Add(U.Card(cs, new Thickness(10, 9, 10, 9), 6), 14);

            var go = Block(U.Btn("Export", ExportNow, "Primary"));
            go.IsEnabled = model.Exists && !model.IsFamily && targets.Count > 0 && enough;
            Add(go, 14);
            var fine = Fine("Credits are only used if the export finishes.");
            fine.Margin = new Thickness(0, -4, 0, 0);
            Add(fine, 10);
            SignOutLink();
        }

        /// <summary>
        /// Shared by export and build. The state depends on export, and the stage map chooses which
        /// steps are listed. startStage lets a retry of Finish reopen the progress already at pack.
        /// </summary>
        public void RenderProgress(bool export, string title, string file, string startStage = null)
        {
            Clear(export ? PanelState.Exporting : PanelState.Building);
            Add(Brand(), 14);
            Add(Tabs(enabled: false), 14);
            Add(H(title), 14);
            prog = new ProgressView(export ? StageMap.Export() : StageMap.Build(), file);
            Add(prog.Card, 14);
            Add(prog.Steps, 14);
            // While locked, Cancel is still shown but does nothing.
            var cancelBtn = Block(U.Btn("Cancel", () =>
            {
                if (prog == null || prog.Locked) return;
                cancel = true;
                prog.Cancelling();
            }));
            prog.CancelButton = cancelBtn;
            Add(cancelBtn, 14);
            var note = Fine(export
                ? "Revit is busy until this finishes. Cancel stops after the current step."
                : "If you cancel, nothing is saved. You can build again any time.");
            note.Margin = new Thickness(0, -4, 0, 0);
            Add(note, 10);
            // Timers start after the card is in the body. The next Clear stops them.
            prog.StartTimers();
            if (startStage != null) prog.Stage(startStage);
        }

        // The live panel, so the host can move its stage from another thread.
        public ProgressView Progress { get { return prog; } }

        /// <summary>
        /// Shown after Finish wrote the .camx. It reads SavedPath, SavedBytes and UsedLine from
        /// that run.
        /// </summary>
        public void RenderSaved(int target)
        {
            Clear(PanelState.Saved);
            Add(Brand(), 14);
            Add(Tabs(enabled: true), 14);

            var card = new StackPanel();
            var check = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = C.GreenSoft, HorizontalAlignment = HorizontalAlignment.Left,
                Child = U.Icon(U.Ic.Check, 18, C.Green, null, 2.2)
            };
            card.Children.Add(check);
            string file = Path.GetFileName(SavedPath);
            var name = U.T("Saved: ", 14, FontWeights.SemiBold, null, wrap: true);
            name.Margin = new Thickness(0, 10, 0, 0);
            name.Inlines.Add(new Run(file) { FontFamily = U.Mono, FontSize = 13, Foreground = C.Accent });
            card.Children.Add(name);
            // Shows the folder with a trailing backslash, then the file name on its own line, and
            // the size when it is above zero.
            var sub = U.T(Path.GetDirectoryName(SavedPath) + "\\\n" + file
                + (SavedBytes > 0 ? " (" + U.Size(SavedBytes) + ")" : ""),
                11, null, C.Muted, wrap: true);
            sub.FontFamily = U.Mono;
            sub.LineHeight = 16.5;
            sub.Margin = new Thickness(0, 10, 0, 0);
            card.Children.Add(sub);
            var btns = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            btns.ColumnDefinitions.Add(new ColumnDefinition());
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var show = U.Btn("Show in folder", () => host.ShowInFolder(SavedPath), "Primary", U.Ic.Folder);
            show.Height = 34;
            btns.Children.Add(show);
            // Done clears the banner and returns to a fresh export screen and price.
            var done = U.Btn("Done", () => { Note = null; RenderExport(); LoadQuote(); });
            done.Height = 34;
            done.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(done, 1);
            btns.Children.Add(done);
            card.Children.Add(btns);
            Add(U.Card(card, new Thickness(14, 18, 14, 14), 8), 14);

            // the next step, under the file
            Add(new Border
            {
                Background = C.AccentSoft, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 9, 10, 9),
                Child = U.Rich("**Next:** open Revit " + target + ", click **Downgrade**, then **Build** and pick this file.",
                    12, C.NextInk)
            }, 14);

            if (!string.IsNullOrEmpty(UsedLine))
                Add(Fine(UsedLine, TextAlignment.Left), 14);
        }

        /// <summary>
        /// Reached when ExportDone refused for credits. The job and interchange file are still in
        /// place, so Try again only repeats the server finalize and packing.
        /// </summary>
        public void RenderCredits(int target, ModelInfo model)
        {
            Clear(PanelState.Credits);
            Add(Brand(), 14);
            Add(Tabs(enabled: false), 14);
            Add(H("Not enough credits"), 14);
            var t = U.T(
                "This export needs " + CostShort + " credits. You have " + CreditsShort
                + ". Buy credits, then press Try again. Your export is kept until then.",
                12, null, C.Ink2, wrap: true);
            Add(new Border { Background = C.AmberSoft, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 9, 10, 9), Child = t }, 14);
            Add(Block(U.Btn("Buy credits", () => host.OpenUrl("https://renlavio.com/pricing/"), "Primary", U.Ic.Ext)), 14);
            Add(Block(U.Btn("Try again", async () =>
            {
                // Reopens the progress locked at the pack stage, then calls Finish with the same
                // target and model.
                RenderProgress(true, "Exporting for Revit " + target, model.Name, "pack");
                prog.Locked = true;
                await Finish(target, model);
            })), 8);
            var cancel = U.Link("Cancel this export", async () =>
            {
                // Closes the server job and deletes the interchange file, ending this export
                // without a charge.
                await Fail(); Cleanup();
                BackToExport(new Banner { Text = "Export cancelled. No credits used." });
            }, 11.5);
            cancel.HorizontalAlignment = HorizontalAlignment.Center;
            Add(cancel, 14);
        }

        // A retry after a network or setup failure
        private void RenderRetry(string msg, int target, ModelInfo model)
        {
            Clear(PanelState.Credits);
            Add(Brand(), 14);
            Add(Tabs(enabled: false), 14);
            Add(H("The export is not saved yet"), 14);
            Add(BannerView(new Banner { Kind = "error", Text = msg }), 14);
            Add(Block(U.Btn("Try again", async () =>
            {
                RenderProgress(true, "Exporting for Revit " + target, model.Name, "pack");
                prog.Locked = true;
                await Finish(target, model);
            }, "Primary")), 14);
            var cancel = U.Link("Cancel this export", async () =>
            {
                await Fail(); Cleanup();
                BackToExport(new Banner { Text = "Export cancelled." });
            }, 11.5);
            cancel.HorizontalAlignment = HorizontalAlignment.Center;
            Add(cancel, 14);
        }

        /// <summary>
        /// Draws from CamxPath, CamxHead and CamxBytes. BuildBlock decides the red hint, the
        /// version hint, whether the new-model card appears and whether Build is enabled.
        /// </summary>
        public void RenderBuild()
        {
            Clear(PanelState.Build);
            Tab = "build";
            Add(Brand(), 14);
            Add(AcctCard(), 14);
            Add(Tabs(enabled: true), 14);
            if (Note != null) Add(BannerView(Note), 14);

            Add(H("Build from a .camx file"), 14);

            var f1 = new StackPanel();
            f1.Children.Add(Lbl("File"));
            var browse = U.Btn("Browse...", Browse, "Small");
            if (CamxPath == null)
                f1.Children.Add(FileCard("CAMX", true, "No file picked", "Pick the .camx file you exported", browse));
            else
                f1.Children.Add(FileCard("CAMX", true, Path.GetFileName(CamxPath),
                    (CamxHead != null && CamxHead.SourceVersion > 0
                        ? "From Revit " + CamxHead.SourceVersion : "Unknown file")
                    + (CamxBytes > 0 ? " · " + U.Size(CamxBytes) : ""), browse));
            string blocked, hint;
            blocked = BuildBlock(out hint);
            // An empty string from BuildBlock, with no file picked, shows no red hint. A real
            // reason is shown in red, and an allowed file shows the version hint.
            if (!string.IsNullOrEmpty(blocked)) f1.Children.Add(Hint(blocked, C.Red));
            else if (hint != null) f1.Children.Add(Hint(hint));
            Add(f1, 14);

            // The output card appears only for a file that can be built. The name comes from the
            // same Camx.BuildPath that BuildNow writes to.
            if (CamxPath != null && blocked == null)
            {
                var f2 = new StackPanel();
                f2.Children.Add(Lbl("New model"));
                f2.Children.Add(FileCard("RVT", false,
                    Path.GetFileName(Camx.BuildPath(CamxPath, Running)),
                    "Saved next to the .camx file"));
                Add(f2, 14);
            }

            var go = Block(U.Btn("Build", BuildNow, "Primary"));
            go.IsEnabled = CamxPath != null && blocked == null;
            Add(go, 14);
            var fine = Fine("Your .camx file is not changed. A report opens at the end.");
            fine.Margin = new Thickness(0, -4, 0, 0);
            Add(fine, 10);
            SignOutLink();
        }
    }
}
