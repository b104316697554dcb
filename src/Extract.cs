/*
 * Holds the helpers and static state that Read uses. These cover id and point conversion, curve
 * conversion that keeps only bound lines and arcs, progress weights, wall sweeps with profiles
 * taken from their profile family, mullion and layer records, per-category counts, and meshing
 * into flat vertex and index lists. MullionOwner and projectNames are static, so they last across
 * reads until ResetForPanel clears them, along with Docs' skip tables. Tessellate and AddMesh
 * append to a ShapeDto and offset the new indices by the vertices already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Cam.Downgrade {
  public static partial class Extract {
    /// <summary>
    /// The cap is checked before each geometry object, so a shape can go past it by one object's
    /// triangles.
    /// </summary>
    const int MaxTriangles = 200000;

    /// <summary>
    /// A null id gives -1. The same value marks a missing host or upper level elsewhere.
    /// </summary>
    static long Id(ElementId id) => id == null ? -1 : RevitCompat.Value(id);
    static P Pt(XYZ p) => new P(p.X, p.Y, p.Z);

    /// <summary>
    /// Unbound curves, and any curve that is not a Line or Arc, give null. An arc also stores its
    /// point at normalized parameter 0.5, so start, mid and end fix the arc.
    /// </summary>
    static CurveDto Cv(Curve c) {
      if (c == null || !c.IsBound) return null;
      var d = new CurveDto { Start = Pt(c.GetEndPoint(0)), End = Pt(c.GetEndPoint(1)) };
      if (c is Arc) d.Mid = Pt(c.Evaluate(0.5, true));
      else if (!(c is Line)) return null;
      return d;
    }

    /// <summary>
    /// Stops at the first unsupported curve and returns false, leaving any loops already added in
    /// into. It returns true only when into ends up with at least one loop.
    /// </summary>
    static bool Loops(Sketch sk, List<List<CurveDto>> into) {
      foreach (CurveArray ca in sk.Profile) {
        var loop = new List<CurveDto>();
        foreach (Curve c in ca) {
          var d = Cv(c);
          if (d == null) return false;
          loop.Add(d);
        }
        into.Add(loop);
      }
      return into.Count > 0;
    }

    /// <summary>
    /// For a line, this is the signed distance from its start along its direction. For example, a
    /// line from (0,0,0) along X with point (3,2,5) gives 3. For other curves, the point is moved
    /// to the curve's start height and projected onto it, and the normalized parameter times the
    /// length gives the distance. A failed projection gives 0.
    /// </summary>
    internal static double Along(Curve wl, XYZ p) {
      if (wl is Line l) return (p - l.GetEndPoint(0)).DotProduct(l.Direction);
      var r = wl.Project(new XYZ(p.X, p.Y, wl.GetEndPoint(0).Z));
      return r == null ? 0 : wl.ComputeNormalizedParameter(r.Parameter) * wl.Length;
    }


    // Rough relative weights for each step; shapes and parameters grow with the model's size
    static void PlanProgress(Document doc) {
      int Cat(BuiltInCategory c) => new FilteredElementCollector(doc).OfCategory(c).WhereElementIsNotElementType().GetElementCount();
      int Cls(Type t) => new FilteredElementCollector(doc).OfClass(t).GetElementCount();
      double all = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
      double curtain = Cat(BuiltInCategory.OST_CurtainWallPanels) + Cat(BuiltInCategory.OST_CurtainWallMullions);
      double views = Cls(typeof(View));
      double sheets = Cls(typeof(ViewSheet));
      double notes = Cls(typeof(IndependentTag)) + Cat(BuiltInCategory.OST_RoomTags) + Cls(typeof(TextNote));
      double dims = Cat(BuiltInCategory.OST_Dimensions);
      double op = Cat(BuiltInCategory.OST_Doors) + Cat(BuiltInCategory.OST_Windows);
      double seg = Cat(BuiltInCategory.OST_Stairs) + Cat(BuiltInCategory.OST_StairsRailing);
      Log.Plan(new Dictionary<string, double> {
        {"start", 1}, {"read levels", 0.5}, {"read curtain walls", 0.5 + 0.0003 * curtain},
        {"read floors", 0.5 + 0.005 * Cat(BuiltInCategory.OST_Floors)}, {"read toposolids, roofs", 0.5 + 0.01 * Cat(BuiltInCategory.OST_Roofs)},
        {"read doors and windows", 0.5 + 0.005 * op}, {"read rooms", 0.5 + 0.15 * Cat(BuiltInCategory.OST_Rooms)},
        {"read stairs and railings", 0.5 + 0.05 * seg}, {"read shapes", 1.0 + 0.0004 * all},
        {"read views and sheets", 0.5 + 0.025 * views}, {"read notes and tags", 0.5 + 0.0005 * notes},
        {"read areas", 0.5 + 0.02 * Cat(BuiltInCategory.OST_Areas)}, {"read line styles", 0.5},
        {"read dimensions", 0.5 + 0.005 * dims}, {"read sheets", 0.5 + 1.5 * sheets},
        {"read parameters", 2 + 0.0005 * all}, {"read write", 0.5 + 0.00002 * all}, {"pack", 2 + 0.0001 * all}
      });
    }

    /// <summary>
    /// Maps each mullion id to its curtain wall's id. It is filled while curtain walls are read,
    /// used in the shape pass, and cleared by ResetForPanel.
    /// </summary>
    static readonly Dictionary<long, long> MullionOwner = new Dictionary<long, long>();

    /// <summary>
    /// Only sweeps and reveals whose every host is a basic wall already in m.Walls are kept.
    /// Profile loops are cached by symbol id, including a null result, so each profile family is
    /// opened at most once per call.
    /// </summary>
    static void ReadSweeps(Document doc, CamModel m) {
      var carried = new HashSet<long>(m.Walls.Select(w => w.Id));
      var cache = new Dictionary<long, List<List<CurveDto>>>();
      foreach (WallSweep ws in new FilteredElementCollector(doc).OfClass(typeof(WallSweep))) {
        try {
          var hosts = ws.GetHostIds();
          if (hosts.Count == 0 || hosts.Any(h => !carried.Contains(Id(h)))) continue;
          var info = ws.GetWallSweepInfo();
          var type = doc.GetElement(ws.GetTypeId()) as ElementType;
          // The sweep's own profile is tried first, then a profile family symbol found among the
          // type's parameters.
          var sym = doc.GetElement(info.ProfileId) as FamilySymbol ?? ProfileOfType(doc, type);
          if (sym == null) continue;
          List<List<CurveDto>> prof;
          if (!cache.TryGetValue(Id(sym.Id), out prof)) {
            try { prof = ProfileLoops(doc, sym); } catch (Exception ex) { prof = null; Log.Add("profile " + sym.FamilyName + ": " + ex.Message); }
            cache[Id(sym.Id)] = prof;
          }
          if (prof == null || prof.Count == 0) continue;
          var s = new SweepDto {
            Id = Id(ws.Id), Hosts = hosts.Select(h => Id(h)).ToList(), Reveal = info.WallSweepType == WallSweepType.Reveal,
            Vertical = info.IsVertical, Flipped = info.IsProfileFlipped, CutsWall = info.CutsWall,
            CutByInserts = info.IsCutByInserts, Type = type?.Name, ProfileFamily = sym.FamilyName,
            ProfileType = sym.Name, Profile = prof,
            Material = (doc.GetElement(info.MaterialId) as Material)?.Name
              ?? (doc.GetElement(type?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Material)?.Name,
            Distance = info.Distance, WallOffset = info.WallOffset, DefaultSetback = info.DefaultSetback,
            MeasuredFrom = (int)info.DistanceMeasuredFrom, Side = (int)info.WallSide
          };
          var bb = ws.get_BoundingBox(null);
          if (bb != null) { s.Min = Pt(bb.Min); s.Max = Pt(bb.Max); }
          m.Sweeps.Add(s);
        } catch (Exception ex) { Log.Add("wall sweep " + ws.Id + ": " + ex.Message); }
      }
    }

    /// <summary>
    /// Returns the first ElementId parameter that points at a profile family symbol, so
    /// parameter order decides the result when there are several. A null type gives null.
    /// </summary>
    internal static FamilySymbol ProfileOfType(Document doc, ElementType t) {
      if (t == null) return null;
      foreach (Parameter q in t.Parameters) {
        if (q.StorageType != StorageType.ElementId) continue;
        var s = doc.GetElement(q.AsElementId()) as FamilySymbol;
        if (s != null && s.Category != null && RevitCompat.Value(s.Category.Id) == (long)BuiltInCategory.OST_ProfileFamilies) return s;
      }
      return null;
    }

    // A full circle is unbound, so it is read back as two halves
    internal static List<List<CurveDto>> ProfileLoops(Document doc, FamilySymbol prof) {
      // Opens the profile family as its own document and selects the type that matches by name
      // inside a transaction that is then rolled back. Detail and model curves are gathered into
      // one loop in collector order. Any unsupported curve makes the whole result null. The family
      // document is always closed without saving.
      if (prof.Family == null || !prof.Family.IsEditable) return null;
      var fdoc = doc.EditFamily(prof.Family);
      try {
        var loops = new List<CurveDto>();
        using (var t = new Transaction(fdoc, "CAM profile type")) {
          t.Start();
          var ft = fdoc.FamilyManager.Types.Cast<FamilyType>().FirstOrDefault(x => x.Name == prof.Name);
          if (ft != null) { fdoc.FamilyManager.CurrentType = ft; fdoc.Regenerate(); }
          foreach (CurveElement ce in new FilteredElementCollector(fdoc).OfClass(typeof(CurveElement))) {
            if (ce.CurveElementType != CurveElementType.DetailCurve && ce.CurveElementType != CurveElementType.ModelCurve) continue;
            var c = ce.GeometryCurve;
            if (c != null && !c.IsBound && c is Arc a) {
              foreach (var half in new[] { Tuple.Create(0.0, Math.PI), Tuple.Create(Math.PI, 2 * Math.PI) }) {
                // Each half is bound on a clone, so the family's own curve is left unchanged.
                var hc = a.Clone(); hc.MakeBound(half.Item1, half.Item2);
                var hd = Cv(hc); if (hd == null) return null; loops.Add(hd);
              }
              continue;
            }
            var d = Cv(c); if (d == null) return null; loops.Add(d);
          }
          t.RollBack();
        }
        return loops.Count == 0 ? null : new List<List<CurveDto>> { loops };
      } finally { fdoc.Close(false); }
    }

    // Each mullion type is added once, by name
    static void AddMullionType(CamModel m, MullionType mt) {
      if (m.MullionTypes.Any(x => x.Name == mt.Name)) return;
      // The material comes from the type's material parameter. The type counts as circular when
      // its circular radius is greater than zero.
      var mat = mt.Document.GetElement(mt.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Material;
      m.MullionTypes.Add(new MullionTypeDto {
        Name = mt.Name, Width1 = P(BuiltInParameter.RECT_MULLION_WIDTH1), Width2 = P(BuiltInParameter.RECT_MULLION_WIDTH2),
        Thick = P(BuiltInParameter.RECT_MULLION_THICK), Radius = P(BuiltInParameter.CIRC_MULLION_RADIUS),
        Circular = P(BuiltInParameter.CIRC_MULLION_RADIUS) > 0, Material = mat?.Name
      });
      double P(BuiltInParameter bp) => mt.get_Parameter(bp)?.AsDouble() ?? 0;
    }

    static void Count(CamModel m, Element e, string how) {
      // Elements with no category are counted under "Other". Any value of how other than native or
      // shape counts as skipped.
      string c = e.Category?.Name ?? "Other";
      CategoryCount cc; if (!m.Found.TryGetValue(c, out cc)) m.Found[c] = cc = new CategoryCount();
      if (how == "native") cc.Native++;
      else if (how == "shape") cc.Shape++;
      else cc.Skipped++;
    }

    /// <summary>
    /// Width is the sum of the layer widths. A type with no compound structure gives no layers and
    /// a width of 0.
    /// </summary>
    static LayeredTypeDto Layers(Document doc, HostObjAttributes t, string kind) {
      var d = new LayeredTypeDto { Name = t.Name, Kind = kind };
      var cs = t.GetCompoundStructure();
      if (cs != null)
        foreach (CompoundStructureLayer lay in cs.GetLayers()) {
          var mat = doc.GetElement(lay.MaterialId) as Material;
          d.Layers.Add(new LayerDto { Function = lay.Function.ToString(), Width = lay.Width, Material = mat?.Name });
          d.Width += lay.Width;
        }
      return d;
    }

    /// <summary>
    /// Clears the static state that would otherwise carry over into the next read.
    /// </summary>
    internal static void ResetForPanel() { projectNames = null; MullionOwner.Clear(); Docs.SkipWhy.Clear(); Docs.Why.Clear(); }
    static HashSet<string> projectNames;

    /// <summary>
    /// The detail level passed to Triangulate for curved faces. Planar faces use the default
    /// triangulation.
    /// </summary>
    const double CurvedDetail = 0.3;

    /// <summary>
    /// Solids with volume or faces are meshed face by face. The first face that has a material sets
    /// the shape's Material, and faces that fail to triangulate are skipped. Nested instances are
    /// handled recursively, with their transform combined with tf.
    /// </summary>
    static void Tessellate(Document doc, GeometryElement ge, Transform tf, ShapeDto s) {
      foreach (GeometryObject obj in ge) {
        if (s.T.Count / 3 > MaxTriangles) return;
        switch (obj) {
          case Solid solid when solid.Volume > 0 || solid.Faces.Size > 0:
            foreach (Face f in solid.Faces) {
              if (s.Material == null) {
                var mat = doc.GetElement(f.MaterialElementId) as Material;
                if (mat != null) s.Material = mat.Name;
              }
              Mesh mesh;
              try { mesh = f is PlanarFace ? f.Triangulate() : f.Triangulate(CurvedDetail); } catch { continue; }
              AddMesh(mesh, tf, s);
            }
            break;
          case Mesh mesh: AddMesh(mesh, tf, s); break;
          case GeometryInstance gi: Tessellate(doc, gi.GetSymbolGeometry(), tf.Multiply(gi.Transform), s); break;
        }
      }
    }

    static void AddMesh(Mesh mesh, Transform tf, ShapeDto s) {
      // baseIndex is the number of vertices already stored. For example, with 8 vertices present,
      // a triangle 0,1,2 from this mesh is stored as 8,9,10. Coordinates are rounded to five
      // decimals, which matches the scale used in Hash.
      int baseIndex = s.V.Count / 3;
      foreach (XYZ p in mesh.Vertices) {
        var q = tf.OfPoint(p);
        s.V.Add(Math.Round(q.X, 5)); s.V.Add(Math.Round(q.Y, 5)); s.V.Add(Math.Round(q.Z, 5));
      }
      for (int i = 0; i < mesh.NumTriangles; i++) {
        var tr = mesh.get_Triangle(i);
        s.T.Add(baseIndex + (int)tr.get_Index(0)); s.T.Add(baseIndex + (int)tr.get_Index(1)); s.T.Add(baseIndex + (int)tr.get_Index(2));
      }
    }
  }
}
