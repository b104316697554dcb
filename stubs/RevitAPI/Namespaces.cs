// Stand-in for Revit's API: namespaces that the add-in names in 'using' lines and uses nothing from.
namespace Autodesk.Revit.DB.Mechanical { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.Electrical { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.Structure.StructuralSections { internal class NamespaceMark { } }
namespace Autodesk.Revit.Attributes { internal class NamespaceMark { } }
