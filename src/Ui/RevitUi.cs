using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Cam.Downgrade.Ui {

    /// <summary>
    /// The add-in's start: the ribbon button, the dockable pane, the host and the account client.
    /// Nothing here makes a WPF object; the panel is made when Revit asks the pane's provider.
    /// </summary>
    public static class RevitUi {
        public static IRevitHost Host;
        public static ICamApi Api;
        internal static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("5b0e3c1a-8f7d-4c52-9a61-2d4e7b9f0c38"));
        /// <summary>
        /// The panel once the provider made it. Typed object so that loading this class loads no
        /// WPF type.
        /// </summary>
        internal static object Panel;

        public static void Startup(UIControlledApplication ui)
        {
            Api = new CamApiStandIn();
            var host = new RevitHost();
            Host = host;
            // Revit hands over its Application once it is up; the host reads the model through it.
            ui.ControlledApplication.ApplicationInitialized += (s, e) => host.Attach(new UIApplication((Application)s));

            var panel = ui.CreateRibbonPanel("RenlaVio");
            panel.AddItem(new PushButtonData("CamDowngrade", "Downgrade",
                typeof(RevitUi).Assembly.Location, typeof(DowngradeCommand).FullName));
            ui.RegisterDockablePane(PaneId, "Downgrade", new PaneProvider());
            UpdateCheck.Changed += TellUpdate;
            UpdateCheck.Start();
        }

        // The start-up check's answer: a newer version not told before is shown once, on the
        // panel's thread. Called again when the panel is made, in case the answer came first.
        internal static void TellUpdate()
        {
            var p = Panel as PanelView;
            var info = UpdateCheck.Known;
            if (p != null && UpdateCheck.ShouldTell(info))
                p.Dispatcher.BeginInvoke(new Action(() => UpdateWindow.ShowOne(info, Host.OpenUrl)));
        }
    }

    // Revit asks for the pane's content here, so the WPF panel is made only then.
    public class PaneProvider : IDockablePaneProvider {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            var p = new PanelView(RevitUi.Host, RevitUi.Api);
            RevitUi.Panel = p;
            data.FrameworkElement = p;
            // Revit may show the pane by itself (restored from the last session, or from its menu).
            p.IsVisibleChanged += (s, e) => { if (p.IsVisible && !p.Busy) _ = p.Start(); };
            RevitUi.TellUpdate();
        }
    }

    // The ribbon button: shows the pane and starts the panel, unless a job is running in it. A
    // pane that was hidden starts as it shows.
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class DowngradeCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var p = RevitUi.Panel as PanelView;
            var shown = p != null && p.IsVisible;
            commandData.Application.GetDockablePane(RevitUi.PaneId).Show();
            if (shown && !p.Busy) _ = p.Start();
            return Result.Succeeded;
        }
    }
}
