// Stand-in for Revit's UI API: ribbon buttons and dockable panes, kept as registered and never drawn.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Autodesk.Revit.UI
{
public class RibbonPanel
{
    internal RibbonPanel(string name) { Name = name; }
    internal string Name;
    internal readonly List<PushButton> Items = new List<PushButton>();

    public PushButton AddItem(PushButtonData data)
    {
        var b = new PushButton(data);
        Items.Add(b);
        return b;
    }
}

public class PushButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className)
    {
        Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
    }
    internal string Name, Text, AssemblyName, ClassName;
}

public class PushButton
{
    internal PushButton(PushButtonData data) { Data = data; }
    internal PushButtonData Data;
}

public class DockablePaneId
{
    public DockablePaneId(Guid guid) { Guid = guid; }
    internal Guid Guid;
}

public class DockablePane
{
    internal DockablePane(string title, IDockablePaneProvider provider) { Title = title; Provider = provider; }
    internal string Title;
    internal IDockablePaneProvider Provider;
    // How many times Show was asked for; the pane is never shown here.
    internal int Shown;

    public void Show() { Shown++; }
}

public interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}

public class DockablePaneProviderData
{
    // Kept as object so that this class loads no WPF type until the element is read or set.
    private object element;
    public FrameworkElement FrameworkElement
    {
        get { return (FrameworkElement)element; }
        set { element = value; }
    }
}

}
