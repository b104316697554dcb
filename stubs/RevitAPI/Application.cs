// Stand-in for Revit's API (not Revit): the application, its empty project, new, open and family
// documents, and the creation factories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal string version;
        internal List<Document> open = new List<Document>();
        public Application(string versionNumber = "2024") { version = versionNumber; }
        public string VersionNumber { get { return version; } }
        public string DefaultProjectTemplate { get { return Path.Combine(@"C:\ProgramData\Autodesk\RVT " + version + @"\Templates", @"English\Default-Multi-Discipline_Metric.rte"); } }
        public Autodesk.Revit.Creation.Application Create { get { return new Autodesk.Revit.Creation.Application(); } }
        public string SharedParametersFilename { get; set; }

        internal Document Opened(Document d)
        {
            d.app = this; open.Add(d);
            return d;
        }
        internal void Closed(Document d) { open.Remove(d); RaiseDocumentClosed(d); }

        public Document NewProjectDocument(string template)
        {
            if (!File.Exists(template)) throw new FileNotFoundException("The template does not exist.", template);
            var d = Store.Read(template);
            d.path = ""; d.title = "Project1"; d.family = false;
            return Opened(d);
        }
        public Document NewProjectDocument(UnitSystem u) { return Opened(EmptyProject(u)); }
        public Document NewFamilyDocument(string template)
        {
            if (!File.Exists(template)) throw new FileNotFoundException("The family template does not exist.", template);
            var d = Store.Read(template);
            d.path = ""; d.title = "Family1"; d.family = true;
            return Opened(d);
        }
        public Document OpenDocumentFile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist.", path);
            var d = Opened(Store.Read(path));
            RaiseDocumentOpened(d);
            return d;
        }

        // Revit's empty project: what the add-in looks up in a new project.
        public static Document EmptyProject(UnitSystem u)
        {
            var d = new Document { title = "Project1" };
            d.DisplayUnitSystem = u == UnitSystem.Imperial ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC;
            var l1 = Level.Create(d, 0); l1.name = "Level 1";
            var l2 = Level.Create(d, 4000 / 304.8); l2.name = "Level 2";
            var mat = d.GetElement(Material.Create(d, "Default")) as Material;
            CompoundStructure Cs(double w) { return CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(w, MaterialFunctionAssignment.Structure, mat.Id) }); }
            d.Add(new WallType { name = "Generic - 200mm", familyName = "Basic Wall", cs = Cs(200 / 304.8) }, BuiltInCategory.OST_Walls);
            d.Add(new WallType { name = "Curtain Wall", familyName = "Curtain Wall", kind = WallKind.Curtain }, BuiltInCategory.OST_Walls);
            d.Add(new FloorType { name = "Generic 150mm", familyName = "Floor", cs = Cs(150 / 304.8) }, BuiltInCategory.OST_Floors);
            d.Add(new CeilingType { name = "Generic", familyName = "Compound Ceiling", cs = Cs(25 / 304.8) }, BuiltInCategory.OST_Ceilings);
            d.Add(new RoofType { name = "Generic - 400mm", familyName = "Basic Roof", cs = Cs(400 / 304.8) }, BuiltInCategory.OST_Roofs);
            d.Add(new StairsType { name = "190mm max riser 250mm going", familyName = "Cast-In-Place Stair", ConstructionMethod = StairsConstructionMethod.CastInPlace, MaxRiserHeight = 190 / 304.8, MinTreadDepth = 250 / 304.8 }, BuiltInCategory.OST_Stairs);
            d.Add(new RailingType { name = "900mm", familyName = "Railing", TopRailHeight = 900 / 304.8 }, BuiltInCategory.OST_StairsRailing);
            foreach (ViewFamily f in Enum.GetValues(typeof(ViewFamily)))
                d.Add(new ViewFamilyType { name = f.ToString(), ViewFamily = f });
            View.Empty(d);
            foreach (var p in new[] { "Existing", "New Construction" }) d.Add(new Phase { name = p });
            foreach (var s in new[] { "Gross Building", "Rentable" }) d.Add(new AreaScheme { name = s });
            BasePoint.GetProjectBasePoint(d); BasePoint.GetSurveyPoint(d);
            d.ActiveProjectLocation.ToString();
            CurtainStock(d);
            Stock(d);
            return d;
        }
        // An empty family document of a category: what a family template holds.
        public static Document EmptyFamily(BuiltInCategory c)
        {
            var d = new Document { title = "Family1", family = true, famCat = c };
            d.Add(new Family { name = "Family1" }, c);
            Level.Create(d, 0).name = "Ref. Level";
            d.Add(new ViewPlan { name = "Ref. Level", levelId = d.All<Level>().First().id });
            FamilyManager.Template(d);
            return d;
        }
        // What a part of the stand-in adds to the empty project.
        static partial void Stock(Document d);
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class ItemFactoryBase
    {
        internal Autodesk.Revit.DB.Document doc;
    }

    public partial class Document : ItemFactoryBase
    {
        public FootPrintRoof NewFootPrintRoof(CurveArray footprint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var r = doc.Add(new FootPrintRoof { typeId = roofType.id, levelId = level.id }, BuiltInCategory.OST_Roofs);
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve c in footprint)
            {
                var mc = doc.Add(new ModelCurve { curve = c, hostId = r.id, levelId = level.id });
                r.edges.Add(mc.id);
                footPrintToModelCurvesMapping.Append(mc);
            }
            return r;
        }
    }
}
