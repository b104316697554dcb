// Stand-in for Revit's API (not Revit): the types and members that the add-in calls, in Revit's namespaces;
// what the stand-in fills lives in the other files of this folder.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.Creation
{
public partial class Application
{
}

public partial class Document : ItemFactoryBase
{

}

public partial class FamilyItemFactory : ItemFactoryBase
{
}

public partial class ItemFactoryBase
{

}

}
