/*
 * Reads the slab edges that sit on floors already carried in the model into plain records, then
 * later rebuilds them as real slab edges on the rebuilt floors. Read finds each edge's host floor
 * among the dependents of the carried floors, stores its profile loops, offsets, flips, material,
 * bounding box and the host floor edges it runs along. Build runs after the floors are rebuilt: it
 * looks up each new floor in Rebuild.NewIds, makes or reuses a profile family and a slab edge
 * type, matches the stored edges on the new floor by their end points, and creates the edge. Each
 * edge it makes is checked against its source box and then recorded in Rebuild.NewIds and the
 * tallies; any edge it can't make goes to a shape or not-carried tally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static class SlabEdges
    {
        static P Pt(XYZ p) { return new P(p.X, p.Y, p.Z); }
        static XYZ X(P p) { return new XYZ(p.X, p.Y, p.Z); }

        /// <summary>
        /// Build uses the first of these types as the base it duplicates, and re-reads the list to
        /// find names already taken.
        /// </summary>
        static List<SlabEdgeType> SlabEdgeTypes(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_EdgeSlab).WhereElementIsElementType()
                .OfType<SlabEdgeType>().ToList();
        }

        /// <summary>
        /// ComputeReferences is needed so that edges carry a Reference; NewSlabEdge and
        /// GetEndPointParameter both work from references.
        /// </summary>
        static readonly Options refOpts = new Options { ComputeReferences = true };

        /// <summary>
        /// Only solids directly in the element's geometry are walked, so edges inside nested
        /// geometry instances are not returned; edges without a reference are skipped.
        /// </summary>
        static IEnumerable<Edge> Edges(Element e)
        {
            GeometryElement g = e.get_Geometry(refOpts);
            if (g == null) { yield break; }
            foreach (GeometryObject obj in g)
            {
                Solid s = obj as Solid;
                if (s == null) { continue; }
                foreach (Edge ed in s.Edges) { if (ed.Reference != null) { yield return ed; } }
            }
        }

        public static List<SlabEdgeDto> Read(Document doc, CamModel m)
        {
            List<SlabEdgeDto> res = new List<SlabEdgeDto>();
            // Ids of the floors the model carries; slab edges on any other floor are not read.
            HashSet<long> carried = new HashSet<long>(m.Floors.Select(f => f.Id));

            List<SlabEdge> trims = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_EdgeSlab)
                .WhereElementIsNotElementType().OfType<SlabEdge>().ToList();
            if (trims.Count == 0) { return res; }

            // Maps each slab edge id to the carried floor that lists it as a dependent; if two
            // floors list the same edge, the later one in the loop wins.
            Dictionary<long, long> ownerOf = new Dictionary<long, long>();
            ElementCategoryFilter slabCat = new ElementCategoryFilter(BuiltInCategory.OST_EdgeSlab);
            foreach (long fid in carried)
            {
                try
                {
                    // A floor id that no longer resolves gives an empty list, and a throwing floor
                    // is skipped so the others are still scanned.
                    foreach (ElementId did in doc.GetElement(RevitCompat.Id(fid))?.GetDependentElements(slabCat)
                        ?? new List<ElementId>()) { ownerOf[did.Value] = fid; }
                }
                catch { }
            }

            // Loops are cached per profile symbol id, failures included as null, so a profile that
            // can't be read is tried and logged once.
            Dictionary<long, List<List<CurveDto>>> loopsOf = new Dictionary<long, List<List<CurveDto>>>();
            int onNoCarried = 0, noProfile = 0, noEdges = 0;
            foreach (SlabEdge se in trims)
            {
                try
                {
                    long floor;
                    // Edges on no carried floor are counted and skipped before any profile work.
                    if (!ownerOf.TryGetValue(se.Id.Value, out floor)) { onNoCarried++; continue; }
                    Element host = doc.GetElement(RevitCompat.Id(floor));
                    ElementType eType = doc.GetElement(se.GetTypeId()) as ElementType;
                    FamilySymbol profile = Extract.ProfileOfType(doc, eType);
                    if (profile == null) { noProfile++; continue; }

                    List<List<CurveDto>> loops;
                    if (!loopsOf.TryGetValue(profile.Id.Value, out loops))
                    {
                        try { loops = Extract.ProfileLoops(doc, profile); }
                        catch (Exception ex) { loops = null; Log.Add("profile " + profile.FamilyName + ": " + ex.Message); }
                        loopsOf[profile.Id.Value] = loops;
                    }
                    // A null or empty loop list counts as having no readable profile.
                    if (loops == null || loops.Count == 0) { noProfile++; continue; }

                    SlabEdgeDto d = new SlabEdgeDto
                    {
                        Id = se.Id.Value,
                        Floor = floor,
                        Type = eType == null ? null : eType.Name,
                        ProfileFamily = profile.FamilyName,
                        ProfileType = profile.Name,
                        Profile = loops,
                        HOffset = se.HorizontalOffset,
                        VOffset = se.VerticalOffset,
                        Angle = se.Angle,
                        HFlip = se.HorizontalFlipped,
                        VFlip = se.VerticalFlipped,
                        Material = (doc.GetElement(eType?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId()
                            ?? ElementId.InvalidElementId) as Material)?.Name
                    };
                    // A null view gives the edge's model extents, used both as the saved box and
                    // as the filter for host edges.
                    BoundingBoxXYZ bb = se.get_BoundingBox(null);
                    if (bb != null) { d.Min = Pt(bb.Min); d.Max = Pt(bb.Max); }
                    // The edges the slab edge runs along are not read from it directly; each line
                    // or arc edge of the host floor is tested against the box and then against the
                    // slab edge itself.
                    foreach (Edge ed in Edges(host))
                    {
                        Curve c = ed.AsCurve();
                        if (!(c is Line) && !(c is Arc)) { continue; }
                        if (bb != null)
                        {
                            // The curve's midpoint at normalized parameter 0.5 must lie within 0.5
                            // ft of the box on every axis; with a box max X of 10, a midpoint at X
                            // 10.4 passes and one at 10.6 is skipped.
                            XYZ mp = c.Evaluate(0.5, true);
                            if (mp.X < bb.Min.X - 0.5 || mp.X > bb.Max.X + 0.5
                                || mp.Y < bb.Min.Y - 0.5 || mp.Y > bb.Max.Y + 0.5
                                || mp.Z < bb.Min.Z - 0.5 || mp.Z > bb.Max.Z + 0.5) { continue; }
                        }
                        // GetEndPointParameter throws for a reference the slab edge is not placed
                        // on, so a throw here drops that floor edge.
                        try { se.GetEndPointParameter(ed.Reference, 0); }
                        catch { continue; }
                        CurveDto cd = new CurveDto { Start = Pt(c.GetEndPoint(0)), End = Pt(c.GetEndPoint(1)) };
                        // Arcs keep a third point so start, end and mid define the arc.
                        if (c is Arc) { cd.Mid = Pt(c.Evaluate(0.5, true)); }
                        d.Edges.Add(cd);
                    }
                    if (d.Edges.Count == 0) { noEdges++; continue; }
                    res.Add(d);
                }
                catch (Exception ex) { Log.Add("slab edge " + se.Id + ": " + ex.Message); }
            }
            Log.Add("slab edges: " + trims.Count + ", " + res.Count + " carried for a real rebuild (" + onNoCarried
                + " not on a carried floor, " + noProfile + " with no readable profile, " + noEdges + " with no edges found)");
            return res;
        }

        /// <summary>
        /// Returns the source ids of the slab edges rebuilt as real elements; T returns the tally
        /// for a row name, and dir is where profile families are written.
        /// </summary>
        internal static HashSet<long> Build(Application app, Document doc, CamModel m,
            Dictionary<string, ElementId> mats, Func<string, Rebuild.Tally> T, string dir)
        {
            HashSet<long> done = new HashSet<long>();
            if (m.SlabEdges == null || m.SlabEdges.Count == 0) { return done; }
            // Without the profile family template every slab edge is reported through noSlabEdge
            // and an empty set is returned.
            string profRft = Path.Combine(@"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Family Templates\English", "Metric Profile.rft");
            string row = Rebuild.ShapeRow(doc, BuiltInCategory.OST_EdgeSlab.ToString());
            // Edges that also have a shape of their own are logged as kept shapes; the rest count
            // as not carried, and each tally keeps at most 20 reasons.
            HashSet<long> withLook = new HashSet<long>(m.Shapes.Select(x => x.Id));
            Action<SlabEdgeDto, string> noSlabEdge = (d, why) =>
            {
                if (withLook.Contains(d.Id)) { Rebuild.Tally t = T("Shape reasons: " + row); if (t.Why.Count < 20) { t.Why.Add("slab edge " + d.Id + ": " + why + ", kept as a shape"); } }
                else { Rebuild.Tally t = T("Not carried: " + row); t.Made++; if (t.Why.Count < 20) { t.Why.Add("slab edge " + d.Id + ": " + why + ", not carried (it has no look of its own to keep)"); } }
            };
            if (!File.Exists(profRft)) { foreach (SlabEdgeDto d in m.SlabEdges) { noSlabEdge(d, "no profile family template here"); } return done; }
            string fdir = Path.Combine(dir, "families_" + app.VersionNumber);
            Directory.CreateDirectory(fdir);
            // Existing family names, compared ignoring case, are handed to MakeProfile.
            HashSet<string> usedFamilies = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            SlabEdgeType baseType = SlabEdgeTypes(doc).FirstOrDefault();
            // Both caches store the result per key, and profOfKey also keeps a null, so a profile
            // that failed is not tried again.
            Dictionary<string, FamilySymbol> profOfKey = new Dictionary<string, FamilySymbol>();
            Dictionary<string, ElementId> typeOfKey = new Dictionary<string, ElementId>();
            int n = 0;
            foreach (SlabEdgeDto d in m.SlabEdges)
            {
                Log.Tick(n++, m.SlabEdges.Count);
                try
                {
                    ElementId hid;
                    Floor floor;
                    // The new floor comes from Rebuild.NewIds, which the floor rebuild fills
                    // before this runs.
                    if (!Rebuild.NewIds.TryGetValue(d.Floor, out hid) || (floor = doc.GetElement(hid) as Floor) == null) { noSlabEdge(d, "its floor was not rebuilt"); continue; }
                    if (baseType == null) { noSlabEdge(d, "no slab edge type in this Revit's template"); continue; }

                    string pk = d.ProfileFamily + "|" + d.ProfileType;
                    FamilySymbol profile;
                    if (!profOfKey.TryGetValue(pk, out profile)) { profOfKey[pk] = profile = Rebuild.MakeProfile(app, doc, profRft, fdir, d.ProfileFamily, d.ProfileType, d.Profile, usedFamilies); }
                    if (profile == null) { noSlabEdge(d, "its profile was not made"); continue; }

                    // One type per source type name, made profile and material; a cached type is
                    // reused only while it still exists in the document.
                    string tk = d.Type + "|" + profile.Id.Value + "|" + d.Material;
                    ElementId tid;
                    if (!typeOfKey.TryGetValue(tk, out tid) || doc.GetElement(tid) == null)
                    {
                        using (Transaction tt = new Transaction(doc, "CAM slab edge type"))
                        {
                            tt.Start(); Preprocessor.Attach(tt);
                            string name = string.IsNullOrWhiteSpace(d.Type) ? "Slab Edge" : d.Type;
                            HashSet<string> taken = new HashSet<string>(SlabEdgeTypes(doc).Select(x => x.Name));
                            // Adds a counter until the name is free, giving for example "Slab
                            // Edge", then "Slab Edge (2)", then "Slab Edge (3)".
                            string nm = name; int k = 2; while (taken.Contains(nm)) { nm = string.Format("{0} ({1})", name, k++); }
                            SlabEdgeType t = (SlabEdgeType)baseType.Duplicate(nm);
                            // Points every writable ElementId parameter at the new profile when
                            // its built-in name contains PROFILE or it already holds a profile
                            // family symbol; a parameter that refuses the value is left as it is.
                            foreach (Parameter p in t.Parameters)
                            {
                                if (p.IsReadOnly || p.StorageType != StorageType.ElementId) { continue; }
                                BuiltInParameter bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                                if (!bip.ToString().Contains("PROFILE"))
                                {
                                    FamilySymbol fs = doc.GetElement(p.AsElementId()) as FamilySymbol;
                                    if (fs == null || fs.Category == null || fs.Category.Id.Value != (long)BuiltInCategory.OST_ProfileFamilies) { continue; }
                                }
                                try { p.Set(profile.Id); } catch { }
                            }
                            ElementId matId;
                            if (d.Material != null && mats.TryGetValue(d.Material, out matId)) { t.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(matId); }
                            // The continue leaves the using block, so the transaction is disposed
                            // before the next edge.
                            if (Preprocessor.Commit(tt) != TransactionStatus.Committed) { noSlabEdge(d, "its type was not made"); continue; }
                            typeOfKey[tk] = tid = t.Id;
                        }
                    }

                    // Each stored edge must match a new floor edge whose end points lie within
                    // 0.02 ft of its own, in either direction; only end points are compared, and
                    // one unmatched edge rejects the whole slab edge.
                    List<Tuple<Edge, Curve>> geom = Edges(floor).Select(e => Tuple.Create(e, e.AsCurve())).ToList();
                    ReferenceArray refs = new ReferenceArray();
                    foreach (CurveDto want in d.Edges)
                    {
                        XYZ a = X(want.Start), b = X(want.End);
                        Tuple<Edge, Curve> hit = geom.FirstOrDefault(x =>
                            (x.Item2.GetEndPoint(0).DistanceTo(a) < 0.02 && x.Item2.GetEndPoint(1).DistanceTo(b) < 0.02)
                            || (x.Item2.GetEndPoint(0).DistanceTo(b) < 0.02 && x.Item2.GetEndPoint(1).DistanceTo(a) < 0.02));
                        if (hit == null) { refs = null; break; }
                        refs.Append(hit.Item1.Reference);
                    }
                    if (refs == null) { noSlabEdge(d, "the rebuilt floor has not the same edges"); continue; }

                    ElementId madeId = null; string why = null; double off = 0;
                    using (Transaction ts = new Transaction(doc, "CAM slab edge"))
                    {
                        ts.Start(); Preprocessor.Attach(ts);
                        SlabEdge made = doc.Create.NewSlabEdge((SlabEdgeType)doc.GetElement(tid), refs);
                        if (made != null)
                        {
                            madeId = made.Id;
                            // Each setting is applied on its own so one that fails does not stop
                            // the rest; flips are toggled only when the state differs from the
                            // source.
                            try { made.HorizontalOffset = d.HOffset; } catch { }
                            try { made.VerticalOffset = d.VOffset; } catch { }
                            try { made.Angle = d.Angle; } catch { }
                            try { if (made.HorizontalFlipped != d.HFlip) { made.HorizontalFlip(); } } catch { }
                            try { if (made.VerticalFlipped != d.VFlip) { made.VerticalFlip(); } } catch { }
                            // Regeneration makes the bounding box reflect the offsets and flips
                            // set above.
                            doc.Regenerate();
                            BoundingBoxXYZ got = made.get_BoundingBox(null);
                            if (got == null) { why = "made without a shape"; }
                            else if (d.Min == null || d.Max == null) { why = "no source box to check it against"; }
                            else
                            {
                                // The largest absolute difference over the six box coordinates, in
                                // feet; 0.5 ft is about 15 cm, so an edge 0.6 ft off is rolled
                                // back as 18 cm off its source.
                                off = new[] { got.Min.X - d.Min.X, got.Min.Y - d.Min.Y, got.Min.Z - d.Min.Z,
                                              got.Max.X - d.Max.X, got.Max.Y - d.Max.Y, got.Max.Z - d.Max.Z }.Max(Math.Abs);
                                if (off > 0.5) { why = string.Format("{0:0} cm off its source", off * 30.48); }
                            }
                        }
                        else { why = "not made"; }
                        // Any reason set above rolls the edge back; otherwise a commit that fails
                        // or loses the element is reported directly.
                        if (why != null) { ts.RollBack(); }
                        else if (Preprocessor.Commit(ts) != TransactionStatus.Committed || doc.GetElement(madeId) == null)
                        { noSlabEdge(d, "Revit did not keep it"); continue; }
                    }
                    if (why != null) { noSlabEdge(d, why); continue; }
                    done.Add(d.Id);
                    // Records the new id under the source id so later steps can find the rebuilt
                    // element.
                    Rebuild.NewIds[d.Id] = madeId;
                    // Differences over 0.1 ft, about 3 cm, are kept but logged as lossy with the
                    // size in cm; smaller ones count as exact.
                    if (off > 0.1) { T("Real: " + row).Lossy("slab edge " + d.Id + " differs by " + string.Format("{0:0}", off * 30.48) + " cm"); }
                    else { T("Real: " + row).Made++; }
                }
                catch (Exception ex) { noSlabEdge(d, ex.Message.Split('\n')[0].Trim()); }
            }
            return done;
        }
    }
}
