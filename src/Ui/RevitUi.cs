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
            UpdateCheck.Start();
        }
    }

    // Revit asks for the pane's content here, so the WPF panel is made only then.
    public class PaneProvider : IDockablePaneProvider {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            var p = new PanelView(RevitUi.Host, RevitUi.Api);
            RevitUi.Panel = p;
            data.FrameworkElement = p;
        }
    }

    // The ribbon button: shows the pane and starts the panel, unless a job is running in it.
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class DowngradeCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            commandData.Application.GetDockablePane(RevitUi.PaneId).Show();
            var p = RevitUi.Panel as PanelView;
            if (p != null && !p.Busy) _ = p.Start();
            return Result.Succeeded;
        }
    }
}
