// Stand-in for Revit's UI API: the session over an Application, its active document and external events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
// What Revit keeps once per running Application, shared by every UIApplication over it.
internal class Session
{
    private static readonly ConditionalWeakTable<Application, Session> all = new ConditionalWeakTable<Application, Session>();
    public static Session Of(Application app) { return all.GetValue(app, a => new Session(a)); }

    public UIDocument Active;
    public EventHandler<ViewActivatedEventArgs> ViewActivated;
    public readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();

    private Session(Application app)
    {
        // A closed document is no longer the active one.
        app.DocumentClosed += (s, e) => { if (Active != null && Active.Document == e.Document) Active = null; };
    }
}

public class UIApplication
{
    private readonly Session session;

    public UIApplication(Application app)
    {
        Application = app;
        session = Session.Of(app);
    }

    public Application Application { get; private set; }
    public UIDocument ActiveUIDocument { get { return session.Active; } }

    // Raised when a document is made active.
    public event EventHandler<ViewActivatedEventArgs> ViewActivated
    {
        add { session.ViewActivated += value; }
        remove { session.ViewActivated -= value; }
    }

    // Opens the file, unless it is the active document already, and makes it the active one.
    public UIDocument OpenAndActivateDocument(string path)
    {
        var active = session.Active;
        if (active != null && string.Equals(active.Document.PathName, path, StringComparison.OrdinalIgnoreCase))
            return active;
        session.Active = new UIDocument(Application.OpenDocumentFile(path));
        session.ViewActivated?.Invoke(this, new ViewActivatedEventArgs());
        return session.Active;
    }

    public DockablePane GetDockablePane(DockablePaneId id) { return session.Panes[id.Guid]; }
}

public class UIDocument
{
    public UIDocument(Document doc) { Document = doc; Selection = new Selection(); }
    public Document Document { get; private set; }
    public Selection Selection { get; private set; }

    // What was last shown and the view last asked for; nothing is drawn here.
    internal List<ElementId> Shown;
    internal View RequestedView;

    public void ShowElements(ICollection<ElementId> ids) { Shown = new List<ElementId>(ids); }
    public void RequestViewChange(View view) { RequestedView = view; }
}

public class Selection
{
    internal List<ElementId> Ids = new List<ElementId>();
    public void SetElementIds(ICollection<ElementId> ids) { Ids = new List<ElementId>(ids); }
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted }

public class ExternalEvent
{
    private readonly IExternalEventHandler handler;
    private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

    // Revit runs the handler when it is next idle; here that is at once.
    public ExternalEventRequest Raise()
    {
        handler.Execute(new UIApplication(UIControlledApplication.Running));
        return ExternalEventRequest.Accepted;
    }
}

}

namespace Autodesk.Revit.UI.Events
{
public class ViewActivatedEventArgs : EventArgs
{
}

}
