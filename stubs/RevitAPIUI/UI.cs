// Stand-in for Revit's UI API: the add-in's entry points, the session an add-in starts in and its commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

[assembly: InternalsVisibleTo("RevitProgram")]
[assembly: InternalsVisibleTo("Downgrade.Tests")]

namespace Autodesk.Revit.UI
{
public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public enum Result { Succeeded }

public class UIControlledApplication
{
    // The Application of the running session: external events run over it.
    internal static Application Running;

    // Ribbon panels are kept; nothing is drawn.
    internal readonly List<RibbonPanel> Panels = new List<RibbonPanel>();

    public UIControlledApplication(Application app)
    {
        Running = app;
        ControlledApplication = new ControlledApplication(app);
        session = Session.Of(app);
    }
    private readonly Session session;

    public ControlledApplication ControlledApplication { get; private set; }

    // A panel on the Add-Ins tab.
    public RibbonPanel CreateRibbonPanel(string panelName)
    {
        var p = new RibbonPanel(panelName);
        Panels.Add(p);
        return p;
    }

    // The provider is kept and never asked here, since the pane is never shown.
    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        session.Panes[id.Guid] = new DockablePane(title, provider);
    }
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public class ExternalCommandData
{
    public UIApplication Application { get; internal set; }
}

}
