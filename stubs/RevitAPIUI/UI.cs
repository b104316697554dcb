using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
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
}

}
