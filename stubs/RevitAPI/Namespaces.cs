// Stand-in for Revit's API (not Revit): namespaces that the add-in names in 'using' lines, and the
// command attribute.
namespace Autodesk.Revit.DB.Mechanical { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.Electrical { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal class NamespaceMark { } }
namespace Autodesk.Revit.DB.Structure.StructuralSections { internal class NamespaceMark { } }
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    // How Revit runs an external command's transactions.
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; private set; }
    }
}
