// Stand-in for Revit's API: the application's events and the controlled application that add-ins see at start.
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

[assembly: InternalsVisibleTo("RevitAPIUI")]
[assembly: InternalsVisibleTo("RevitProgram")]
[assembly: InternalsVisibleTo("Downgrade.Tests")]

namespace Autodesk.Revit.ApplicationServices
{
public partial class ControlledApplication
{
    private readonly Application app;
    internal ControlledApplication(Application app) { this.app = app; }

    // Raised once Revit is up, with the Application as sender.
    public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

    // The stand-in program calls this after the add-ins' OnStartup, as Revit does when it is ready.
    internal void RaiseInitialized() { ApplicationInitialized?.Invoke(app, new ApplicationInitializedEventArgs()); }
}

public partial class Application
{
    public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
    // Raised while a transaction's failures are processed; the model store raises it in its commit.
    public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

    internal void RaiseDocumentOpened(Document d) { DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d)); }
    internal void RaiseDocumentClosed(Document d) { DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(d)); }
}

}

namespace Autodesk.Revit.DB.Events
{
public partial class ApplicationInitializedEventArgs : System.EventArgs
{
}

public partial class DocumentOpenedEventArgs : System.EventArgs
{
    internal DocumentOpenedEventArgs(Document d) { Document = d; }
    public Document Document { get; private set; }
}

public partial class DocumentClosedEventArgs : System.EventArgs
{
    internal DocumentClosedEventArgs(Document d) { Document = d; }
    // The closed document, for the UI stand-in to drop it as the active one.
    internal Document Document { get; private set; }
}

}
