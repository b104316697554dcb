using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.ApplicationServices
{

}

namespace Autodesk.Revit.ApplicationServices
{
public partial class Application
{
}
}
