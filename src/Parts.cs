/*
 * Reads Revit parts into a PartsDto and rebuilds them in another document. Read records each
 * part's sources, root host, box, state and material. Once per part maker it also records the
 * division: its plane, its lines and arcs, references and gap. When the maker gives no curves it
 * falls back to the sketch element, then to Revit's splitting curves, and finally to the outlines
 * of the parts' faces. Build makes parts on the rebuilt hosts, replays divisions depth by depth,
 * then merges, matching each new part to its source by bounding box. It then copies state, hides
 * parts that matched nothing, and keeps as real only parts that land near their source shape.
 * Problems are reported as shape reasons on the tallies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
  public static class Parts
  {
    // ---- read -------------------------------------------------------------

    static P Pt(XYZ p) { return new P(p.X, p.Y, p.Z); }
    /// <summary>
    /// Pt and X copy X, Y and Z between an XYZ and a P, component by component.
    /// </summary>
    static XYZ X(P p) { return new XYZ(p.X, p.Y, p.Z); }
    /// <summary>
    /// Raw built-in parameter numbers used as a pair. Read treats OwnMat reading 0 as own material;
    /// Build sets OwnMat to 0 before setting MatElem.
    /// </summary>
    const BuiltInParameter OwnMat = (BuiltInParameter)(-1001128);
    const BuiltInParameter MatElem = (BuiltInParameter)(-1001127);

    // Carry a curve of a part division: straight lines and arcs.  Returns null if there
    // is anything else, so the division is read as not carried.
    static CurveDto Cv(Curve c)
    {
      // An unbound curve has no end points to carry. An arc is stored by its ends plus the point
      // at normalized parameter 0.5, which C turns back into a three-point arc.
      if (c == null || !c.IsBound) return null;
      var dto = new CurveDto { Start = Pt(c.GetEndPoint(0)), End = Pt(c.GetEndPoint(1)) };
      if (c is Arc) dto.Mid = Pt(c.Evaluate(0.5, true));
      else if (!(c is Line)) return null;
      return dto;
    }

    /// <summary>
    /// A stored middle point means an arc through start, end and that point; otherwise a bound line
    /// between the ends.
    /// </summary>
    static Curve C(CurveDto c)
    {
      if (c.Mid != null) return Arc.Create(X(c.Start), X(c.End), X(c.Mid));
      return Line.CreateBound(X(c.Start), X(c.End));
    }

    /// <summary>
    /// Returns null when the document has no parts. Parts derived from linked elements are counted
    /// but not stored. A part that throws is logged and the loop moves on to the next one.
    /// </summary>
    public static PartsDto Read(Document doc)
    {
      var all = new FilteredElementCollector(doc).OfClass(typeof(Part)).Cast<Part>().ToList();
      if (all.Count == 0) return null;
      var dto = new PartsDto();
      // All parts by id. A source found here is a part; any other source id is taken to be a host
      // element.
      var byId = all.ToDictionary(p => RevitCompat.Value(p.Id));
      var divides = new Dictionary<long, PartDivideDto>();   // maker id -> division
      int fromLinks = 0, skipped = 0;
      foreach (var p in all)
      {
        try
        {
          if (PartUtils.IsPartDerivedFromLink(p)) { fromLinks++; continue; }
          var kid = new PartDto
          {
            Id = RevitCompat.Value(p.Id),
            Excluded = p.Excluded,
            Merged = PartUtils.IsMergedPart(p),
            Depth = PartUtils.GetChainLengthToOriginal(p),
          };
          foreach (var s in p.GetSourceElementIds()) kid.Sources.Add(RevitCompat.Value(s.HostElementId));
          // Divided means Revit lists parts made from this one. Build later hides a rebuilt
          // divided part that ends up with no children.
          kid.Divided = PartUtils.HasAssociatedParts(doc, p.Id);
          if (p.PartMaker != null) kid.Maker = RevitCompat.Value(p.PartMaker.Id);
          var b = p.get_BoundingBox(null);
          if (b != null) { kid.Min = Pt(b.Min); kid.Max = Pt(b.Max); }
          // A part without the OwnMat parameter counts as not having its own material.
          kid.OwnMaterial = (p.get_Parameter(OwnMat)?.AsInteger() ?? 1) == 0;
          var mid = p.get_Parameter(MatElem)?.AsElementId();
          if (mid != null && mid != ElementId.InvalidElementId) kid.Material = doc.GetElement(mid)?.Name;
          // Root by walking: sources may be other parts made earlier.
          long up = kid.Sources.FirstOrDefault();
          // Follows first sources upward while they are parts, for at most 20 steps; the first id
          // that is not a part becomes the root. For example, part C made from part B, made from
          // part A, made from wall W stops at W after three steps. A part with no sources gets
          // root 0.
          for (int guard = 0; guard++ < 20 && byId.TryGetValue(up, out var u); )
          {
            var usrc = u.GetSourceElementIds().FirstOrDefault();
            up = usrc == null ? up : RevitCompat.Value(usrc.HostElementId);
          }
          kid.Root = up;
          dto.Parts.Add(kid);

          // How it was divided: a plane, the gap, and the pattern or where the lines came to.
          if (kid.Sources.Count > 0 && kid.Sources.All(byId.ContainsKey) && p.PartMaker != null
            && !kid.Merged && !divides.ContainsKey(kid.Maker))
          {
            // Read once per maker, and only from an unmerged part whose sources are all parts.
            // Parts cut straight from a host record no division here.
            var dv = new PartDivideDto { Maker = kid.Maker, Depth = kid.Depth };
            // Only a divide-volume maker is read; any other maker sets Curves to null below.
            var m = PartUtils.GetPartMakerMethodToDivideVolumeFW(p.PartMaker);
            if (m != null)
            {
              IList<Curve> cs = null;
              // One curve that Cv rejects nulls the whole list, so a division's curves are carried
              // whole or not at all.
              m.GetSketchCurves(ref cs);
              foreach (var c in cs)
              {
                var z = Cv(c);
                if (z == null) { skipped++; dv.Curves = null; break; }
                dv.Curves.Add(z);
              }
              // This plane's origin and axes are what Build uses to make the new sketch plane.
              var pl = m.GetPlaneOfSketch();
              if (pl != null)
              {
                dv.Origin = Pt(pl.Origin); dv.XVec = Pt(pl.XVec); dv.YVec = Pt(pl.YVec);
              }
              // When the maker hands over no sketch curves, they are read from its sketch element.
              if (dv.Curves != null && dv.Curves.Count == 0)
              try
              {
                // The sketch element among the maker's dependents. Curves and the plane found
                // there fill the division when the maker handed over none.
                var sk = p.PartMaker.GetDependentElements(new ElementClassFilter(typeof(Sketch)))
                  .Select(doc.GetElement).OfType<Sketch>().FirstOrDefault();
                if (sk != null)
                {
                  // A sketch can hold no elements of its own; then the curve elements
                  // that depend on the maker are taken.
                  dv.FromSketch = true;
                  var ids = sk.GetAllElements().ToList();
                  if (ids.Count == 0)
                    ids = p.PartMaker.GetDependentElements(
                      new ElementClassFilter(typeof(CurveElement))).ToList();
                  foreach (var id in ids)
                  {
                    var ce = doc.GetElement(id) as CurveElement;
                    if (ce == null || ce.GeometryCurve == null) continue;
                    var z = Cv(ce.GeometryCurve);
                    if (z == null) { skipped++; dv.Curves = null; break; }
                    dv.Curves.Add(z);
                  }
                  // Diagnostics are logged only while fewer than three divisions are recorded.
                  if (divides.Count < 3)
                  {
                    // What the sketch held, what was kept of it, and what sits in the maker.
                    Log.Add(string.Format("diag part division {0}: sketch {1}, {2} elements ({3}), curves kept {4}; maker holds {5}", kid.Maker,
                      sk.Id, ids.Count,
                      string.Join(", ", ids.Select(doc.GetElement).Where(x => x != null)
                        .Select(x => x.GetType().Name + (x is CurveElement ce ? "/" + ce.GeometryCurve?.GetType().Name + (ce.GeometryCurve != null && !ce.GeometryCurve.IsBound ? " unbound" : "") : ""))
                        .GroupBy(x => x).Select(g => g.Key + " x" + g.Count())),
                      dv.Curves == null ? "none" : dv.Curves.Count.ToString(),
                      string.Join(", ", p.PartMaker.GetDependentElements(null).Select(doc.GetElement).Where(x => x != null)
                        .Select(x => x.GetType().Name)
                        .GroupBy(x => x).Select(g => g.Key + " x" + g.Count()))));
                  }
                  var sp = sk.SketchPlane?.GetPlane();
                  // The sketch's own plane replaces the one the maker gave.
                  if (sp != null) { dv.Origin = Pt(sp.Origin); dv.XVec = Pt(sp.XVec); dv.YVec = Pt(sp.YVec); }
                }
                else if (divides.Count < 2) Log.Add(string.Format("diag part division {0}: no sketch; it holds ", kid.Maker)
                  + string.Join(", ", p.PartMaker.GetDependentElements(null).Select(doc.GetElement).Where(x => x != null)
                    .Select(x => x.GetType().Name)
                    .GroupBy(x => x).Select(g => g.Key + " x" + g.Count())));
              }
              catch (Exception ex) { if (skipped++ < 3) Log.Add(string.Format("part division {0}: sketch not read ({1})", kid.Maker, ex.Message)); }
              // Reference offsets are keyed by source ids. Build looks them up again through
              // Rebuild.NewIds and re-applies each offset.
              foreach (var o in m.GetSplitRefsOffsets()) dv.Refs[RevitCompat.Value(o.Key)] = o.Value;
              dv.Gap = m.DivisionGap;
              // Only records that a rule or profile was set. Build skips pattern divisions;
              // Profile only feeds the summary log.
              dv.Pattern = m.DivisionRuleId != null && m.DivisionRuleId != ElementId.InvalidElementId;
              dv.Profile = m.ProfileType != null && m.ProfileType != ElementId.InvalidElementId;
            }
            else dv.Curves = null;   // divided some other way we cannot carry
            // Stored even when not carried, so that Build can give a reason for leaving its parts
            // as shapes.
            divides[kid.Maker] = dv; dto.Divides.Add(dv);
          }
        }
        catch (Exception ex) { Log.Add(string.Format("part {0}: {1}", p.Id, ex.Message)); }
      }
      // Deeper parts name the parents of their division; where the division still has no
      // curves, or has only curves read this way, Revit's splitting curves of the part are added.
      foreach (var kid in dto.Parts)
      {
        // Parts at depth 1 are skipped. For each deeper part of a recorded maker, every source
        // becomes a parent of the division, with duplicates dropped.
        if (kid.Depth <= 1 || !divides.TryGetValue(kid.Maker, out var dv)) continue;
        foreach (var s in kid.Sources) if (!dv.Parents.Contains(s)) dv.Parents.Add(s);
        // Curves read from the maker or its sketch are kept as they are. An empty list, or one
        // this loop already filled from another part, is extended with this part's splitting
        // curves.
        if (dv.Curves == null || (dv.Curves.Count > 0 && !dv.FromParts)) continue;
        try
        {
          Plane pl = null;
          // GetSplittingCurves also returns a plane, which is used only when the division has no
          // origin yet.
          var edge = PartUtils.GetSplittingCurves(doc, RevitCompat.Id(kid.Id), ref pl);
          if (edge == null || edge.Count == 0) continue;
          dv.FromParts = true;
          if (dv.Origin == null && pl != null)
          { dv.Origin = Pt(pl.Origin); dv.XVec = Pt(pl.XVec); dv.YVec = Pt(pl.YVec); }
          foreach (var e in edge)
          {
            var cd = Cv(e);
            if (cd == null) { skipped++; dv.Curves = null; break; }
            // Key and ReverseKey compare ends rounded to three decimals in both orders, so a
            // reversed copy counts as the same line.
            string key = Key(cd);
            // The same line taken from two pieces is added once.
            if (!dv.Curves.Any(x => Key(x) == key || ReverseKey(x) == key)) dv.Curves.Add(cd);
          }
        }
        catch { }
      }
      // A division still without curves or references is recovered from its parts: they
      // lie in one plane, and the outline of their largest faces gives the cuts.
      foreach (var dv in dto.Divides)
      {
        // Only carriable divisions that still have neither curves nor references go to the face
        // outline fallback.
        if (dv.Curves == null || dv.Curves.Count > 0 || dv.Refs.Count > 0) continue;
        try
        {
          var kids = dto.Parts.Where(x => x.Maker == dv.Maker)
            .Select(x => byId.TryGetValue(x.Id, out var q) ? q : null).Where(x => x != null).ToList();
          // The largest flat face over all of the maker's parts sets the plane of the cut.
          var face = kids.SelectMany(k => (k.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>())
            .SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
            .OrderByDescending(f => f.Area).FirstOrDefault();
          if (face == null)
          {
            if (skipped++ < 3) Log.Add(string.Format("diag part division {0}: its parts have no flat face", dv.Maker));
            continue;
          }
          var n = face.FaceNormal.Normalize();
          // In-plane axes: Z crossed with the normal, unless the normal's Z is 0.9 or more in size
          // (within about 26 degrees of vertical). In that case X is crossed instead, so the cross
          // product never comes near zero.
          var xv = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisX.CrossProduct(n).Normalize();
          var yv = n.CrossProduct(xv).Normalize();
          // Projects all of the maker's parts onto this face's plane; the gap decides where each
          // cut line sits.
          var cut = Outlines(kids, face.Origin, n, dv.Gap);
          if (cut.Count > 0)
          {
            dv.FromParts = true;
            dv.Curves.AddRange(cut);
            dv.Origin = Pt(face.Origin); dv.XVec = Pt(xv); dv.YVec = Pt(yv);
          }
          else if (skipped++ < 3) Log.Add(string.Format("diag part division {0}: no cut found between its {1} parts", dv.Maker, kids.Count));
        }
        catch (Exception ex) { if (skipped++ < 3) Log.Add(string.Format("diag part division {0}: {1}", dv.Maker, ex.Message)); }
      }
      // A division with neither curves nor references cannot be carried.
      foreach (var dv in dto.Divides)
      {
        if (dv.Curves != null && dv.Curves.Count == 0 && dv.Refs.Count == 0) dv.Curves = null;
      }
      // One summary line. A visible leaf is a part that is neither divided nor excluded, and the
      // host count is the number of distinct roots.
      Log.Add(string.Format("parts: {0} ({1} visible leaves, {2} divided, {3} excluded, {4} merged, {5} from links), ",
        dto.Parts.Count, dto.Parts.Count(x => !x.Divided && !x.Excluded), dto.Parts.Count(x => x.Divided),
        dto.Parts.Count(x => x.Excluded), dto.Parts.Count(x => x.Merged), fromLinks)
        + string.Format("{0} hosts, {1} divisions ({2} with curves we cannot carry, {3} read from their sketch, {4} with curves read from their parts, {5} using levels/grids/planes, {6} by pattern, {7} with an edge profile, {8} with a gap), max depth {9}",
        dto.Parts.Select(x => x.Root).Distinct().Count(), dto.Divides.Count,
        dto.Divides.Count(x => x.Curves == null),
        dto.Divides.Count(x => x.FromSketch),
        dto.Divides.Count(x => x.FromParts),
        dto.Divides.Count(x => x.Refs.Count > 0),
        dto.Divides.Count(x => x.Pattern),
        dto.Divides.Count(x => x.Profile),
        dto.Divides.Count(x => x.Gap > 1e-6),
        dto.Parts.Count > 0 ? dto.Parts.Max(x => x.Depth) : 0));
      return dto;
    }

    // The cuts between coplanar parts: the edges of each part's largest face along the
    // normal are laid onto one plane, grouped into lines by direction and place, and the
    // spans along each line are joined where they overlap.
    static List<CurveDto> Outlines(List<Part> kids, XYZ origin, XYZ normal, double gap)
    {
      // Every edge of each part's largest face parallel to the normal is tessellated, outer edges
      // included, and each piece is flattened onto the plane.
      var segs = new List<Tuple<XYZ, XYZ>>();
      var opt = new Options();
      // Subtracts the part of q along the normal measured from origin, which puts q on the plane
      // through origin.
      Func<XYZ, XYZ> flat = q => q - normal * (q - origin).DotProduct(normal);
      foreach (var k in kids)
      {
        var geo = k.get_Geometry(opt);
        if (geo == null) continue;
        var face = geo.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
          .Where(f => Math.Abs(f.FaceNormal.DotProduct(normal)) > 0.999)
          .OrderByDescending(f => f.Area).FirstOrDefault();
        if (face == null) continue;
        foreach (EdgeArray loop in face.EdgeLoops)
          foreach (Edge e in loop)
          {
            var pts = e.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
              var a = flat(pts[i]); var b = flat(pts[i + 1]);
              // Pieces 0.003 feet or shorter are dropped.
              if (a.DistanceTo(b) > 0.003) segs.Add(Tuple.Create(a, b));
            }
          }
      }
      // Lines closer together than the gap plus a margin count as one cut, so the two faces on
      // either side of a gap fall on one line. With gap 0.01 the tolerance is 0.015; with no gap
      // it is 0.005.
      double tol = Math.Max(0.003, gap + 0.005);
      var lines = new List<Tuple<XYZ, List<XYZ>, List<double[]>>>();
      foreach (var sg in segs)
      {
        var dir = (sg.Item2 - sg.Item1).Normalize();
        // Direction is flipped to point along +X, or +Y when X is zero, or +Z when both are zero,
        // so edges walked in opposite directions share one direction.
        if (dir.X < -1e-9 || Math.Abs(dir.X) <= 1e-9 && (dir.Y < -1e-9 || Math.Abs(dir.Y) <= 1e-9 && dir.Z < 0)) dir = -dir;
        // The start minus its component along dir: the point of the infinite line nearest the
        // world origin. It is the same for every piece lying on that line.
        var basePt = sg.Item1 - dir * sg.Item1.DotProduct(dir);
        // A piece joins the first line that is parallel (dot above 0.99999) and whose first base
        // point lies within tol.
        var ln = lines.FirstOrDefault(l => l.Item1.DotProduct(dir) > 0.99999 && l.Item2[0].DistanceTo(basePt) < tol);
        if (ln == null) { ln = Tuple.Create(dir, new List<XYZ> { basePt }, new List<double[]>()); lines.Add(ln); }
        else ln.Item2.Add(basePt);
        // Spans are kept as positions along the line's direction, low end first.
        double s0 = sg.Item1.DotProduct(ln.Item1), s1 = sg.Item2.DotProduct(ln.Item1);
        ln.Item3.Add(new[] { Math.Min(s0, s1), Math.Max(s0, s1) });
      }
      var res = new List<CurveDto>();
      foreach (var ln in lines)
      {
        // Without a gap the line sits at the mean of its base points.
        var at = ln.Item2.Aggregate(XYZ.Zero, (a, b) => a + b) / ln.Item2.Count;
        if (gap > 1e-6)
        {
          // With a gap the line runs midway between the two faces of the cut.
          var far = ln.Item2.OrderBy(q => q.DistanceTo(ln.Item2[0])).Last();
          at = (ln.Item2[0] + far) / 2;
        }
        // Spans sorted by start are joined while the next one starts within tol of the current
        // end. With tol 0.005, the spans [0,2], [1.9,4] and [5,6] give two curves: 0 to 4 and 5 to
        // 6.
        var spans = ln.Item3.OrderBy(x => x[0]).ToList();
        var cur = spans[0];
        foreach (var sp in spans.Skip(1))
        {
          if (sp[0] <= cur[1] + tol) cur = new[] { cur[0], Math.Max(cur[1], sp[1]) };
          else { res.Add(new CurveDto { Start = Pt(at + ln.Item1 * cur[0]), End = Pt(at + ln.Item1 * cur[1]) }); cur = sp; }
        }
        res.Add(new CurveDto { Start = Pt(at + ln.Item1 * cur[0]), End = Pt(at + ln.Item1 * cur[1]) });
      }
      return res;
    }

    // The largest distance between the corners of two boxes.
    static double BoxDev(P min, P max, BoundingBoxXYZ b)
    {
      // A missing box gives MaxValue, which no tolerance accepts. For example, boxes 0..1 and
      // 0.1..1.2 on one axis differ by max(0.1, 0.2) = 0.2.
      if (min == null || max == null || b == null) return double.MaxValue;
      return new[] { b.Min.X - min.X, b.Min.Y - min.Y, b.Min.Z - min.Z, b.Max.X - max.X, b.Max.Y - max.Y, b.Max.Z - max.Z }.Max(Math.Abs);
    }

    /// <summary>
    /// Writes source id to new part id into the dictionary. Pairs over tol are never considered,
    /// and sources left without a pair get no entry.
    /// </summary>
    static void Match(List<PartDto> src, List<Part> made, Dictionary<long, ElementId> into, double tol)
    {
      // Pieces are told apart by closeness of their boxes.  Every close pair is taken,
      // best first, so one made piece never stands for two looks.
      var pairs = new List<Tuple<double, PartDto, Part>>();
      foreach (var k in src)
        foreach (var m in made)
        {
          double dev = BoxDev(k.Min, k.Max, m.get_BoundingBox(null));
          if (dev <= tol) pairs.Add(Tuple.Create(dev, k, m));
        }
      var used = new HashSet<long>();
      var usedP = new HashSet<ElementId>();
      foreach (var t in pairs.OrderBy(x => x.Item1))
      {
        if (used.Contains(t.Item2.Id) || usedP.Contains(t.Item3.Id)) continue;
        used.Add(t.Item2.Id); usedP.Add(t.Item3.Id);
        into[t.Item2.Id] = t.Item3.Id;
      }
    }

    /// <summary>
    /// The element's associated parts as Part objects; ids that do not resolve to a Part are
    /// dropped.
    /// </summary>
    static List<Part> Children(Document doc, ElementId of)
    {
      return PartUtils.GetAssociatedParts(doc, of, true, false).Select(id => doc.GetElement(id) as Part)
        .Where(x => x != null).ToList();
    }

    // ---- write ------------------------------------------------------------

    // Rebuilds the parts; returns the ids of the shapes that came out as real parts.
    internal static HashSet<long> Build(Document doc, CamModel m, Dictionary<string, ElementId> mats, Func<string, Rebuild.Tally> T)
    {
      // Starts empty, and is what every early return hands back.
      var real = new HashSet<long>();
      var parts = m.Parts;
      if (parts == null || parts.Parts.Count == 0) return real;
      // The row name used for this category's shape tallies and reasons.
      string row = Rebuild.ShapeRow(doc, BuiltInCategory.OST_Parts.ToString());
      // Source shapes of the parts category by id. They are checked at the end to see whether each
      // part landed where its shape was.
      var shapes = m.Shapes.Where(s => s.Category == BuiltInCategory.OST_Parts.ToString()).ToDictionary(s => s.Id);
      // Narrow rather than clever: model parts on one host, level 1, not swallowed by a merge.
      var t0 = DateTime.Now;
      var made = new Dictionary<long, ElementId>();          // our id -> revit part
      var partById = parts.Parts.ToDictionary(x => x.Id);
      // Only first-level, unmerged parts are matched straight after CreateParts, grouped by root
      // host.
      var roots = parts.Parts.Where(x => x.Depth == 1 && !x.Merged)
        .GroupBy(x => x.Root).ToList();

      // The box deviation of each rebuilt divided part, recorded inside the transaction and read
      // after it commits.
      var parentDev = new Dictionary<long, double>();
      int hostDiags = 0, notDivided = 0;
      TransactionStatus status;
      using (var t = new Transaction(doc, "CAM parts")) {
        t.Start(); Preprocessor.Attach(t);
        // Create them host by host and match by shape: the ids Revit hands back
        // cannot be trusted on their own.
        var hosts = new List<ElementId>();
        foreach (var grp in roots) {
          ElementId host;
          // A host that was not rebuilt leaves all of its parts as shapes.
          if (!Rebuild.NewIds.TryGetValue(grp.Key, out host) || doc.GetElement(host) == null) { Why("Parts: the element they were made from was not rebuilt, so they are kept as shapes", row, T); continue; }
          hosts.Add(host);
        }
        // Which rebuilt elements Revit can make parts from, asked one by one.
        var can = new List<ElementId>();
        // Asked one host at a time, so one invalid host does not fail the whole list; a check that
        // throws leaves that host out.
        foreach (var id in hosts)
          try { if (PartUtils.AreElementsValidForCreateParts(doc, new List<ElementId> { id })) can.Add(id); }
          catch { }
        if (can.Count < hosts.Count) Why("Parts: Revit cannot make parts from some rebuilt elements, so their parts are kept as shapes", row, T);
        if (can.Count > 0) {
          // All valid hosts go in one call, then a regenerate so their parts exist before
          // matching. If this throws, can is cleared and no host counts as partable.
          try { PartUtils.CreateParts(doc, can); doc.Regenerate(); }
          catch (Exception ex) { Log.Add("parts: not made: " + ex.Message); can.Clear(); }
        }
        var partable = new HashSet<ElementId>(can);
        foreach (var grp in roots) {
          ElementId host;
          if (!Rebuild.NewIds.TryGetValue(grp.Key, out host) || !partable.Contains(host)) continue;
          try {
            var kids = Children(doc, host);
            int before = made.Count;
            // A tolerance of 0.5 feet on every box corner. A shortfall is logged for at most eight
            // hosts.
            Match(grp.ToList(), kids, made, 0.5);
            if (made.Count - before < grp.Count() && hostDiags++ < 8)
              Log.Add(string.Format("diag parts of {0}: source {1} [{2}] made {3} [{4}]", grp.Key,
                grp.Count(), string.Join(" | ", grp.Select(x => BoxText(x.Min, x.Max))),
                kids.Count, string.Join(" | ", kids.Select(BoxText))));
          }
          catch (Exception ex) { Log.Add(string.Format("parts of {0}: {1}", grp.Key, ex.Message)); }
        }
        Log.Tick(1, 4);
        int done = 0, divisionDiags = 0;
        // Divisions are made depth by depth, so each one finds the parts an earlier
        // division made already in place.
        foreach (var tier in parts.Divides.GroupBy(x => x.Depth).OrderBy(g => g.Key)) {
          var ready = new List<PartDivideDto>();
          foreach (var v in tier) {
            string skip = null;
            // Checked in order: curves and plane, pattern, parents made, references rebuilt. The
            // first failure gives the reason and skips the division.
            if (v.Curves == null || v.Origin == null) skip = "Parts: a division drawn with curves other than lines and arcs is not carried, so its parts are kept as shapes";
            else if (v.Pattern) skip = "Parts: a division by pattern is not carried, so its parts are kept as shapes";
            var src = new List<ElementId>();
            if (skip == null)
            foreach (var pid in v.Parents) {
              ElementId po;
              if (made.TryGetValue(pid, out po)) src.Add(po);
              else { skip = "Parts: the part they were divided from was not made again, so they are kept as shapes"; break; }
            }
            // Refs are levels, grids and reference planes; the ones that were carried
            // are looked up by their new id and the work is skipped if they were lost.
            var refs = new List<ElementId>();
            if (skip == null)
            foreach (var rid in v.Refs.Keys) {
              ElementId ro;
              if (Rebuild.NewIds.TryGetValue(rid, out ro) && doc.GetElement(ro) != null) refs.Add(ro);
              else { skip = "Parts: a level, grid or reference plane their division used was not rebuilt, so they are kept as shapes"; break; }
            }
            if (skip != null) { Why(skip, row, T); notDivided++; continue; }
            try {
              // A new sketch plane built from the stored origin and normalized axes carries the
              // division's curves.
              var plane = Plane.CreateByOriginAndBasis(X(v.Origin), X(v.XVec).Normalize(), X(v.YVec).Normalize());
              var sp = SketchPlane.Create(doc, plane);
              var maker = PartUtils.DivideParts(doc, src, refs,
                v.Curves.Select(C).ToList(), sp.Id);
              // A null maker means Revit made no division.
              if (maker == null) { Why("Parts: Revit did not divide them the same way, so they are kept as shapes", row, T); notDivided++; continue; }
              var vd = PartUtils.GetPartMakerMethodToDivideVolumeFW(maker);
              if (vd != null) {
                // Gap and reference offsets are set after DivideParts; failures here are ignored
                // and the division still counts as done.
                if (v.Gap > 1e-6) try { vd.DivisionGap = v.Gap; } catch { }
                foreach (var o in v.Refs) {
                  ElementId rid;
                  if (Rebuild.NewIds.TryGetValue(o.Key, out rid))
                    try { vd.SetOffsetForIntersectingReference(rid, o.Value); } catch { }
                }
              }
              ready.Add(v); done++;
            }
            catch (Exception ex) {
              Why("Parts: Revit refused to divide them the same way, so they are kept as shapes", row, T); notDivided++;
              if (notDivided <= 5) Log.Add(string.Format("diag part division {0}: {1}", v.Maker, ex.Message));
            }
          }
          if (ready.Count == 0) continue;
          // One regenerate per tier, so every division in the tier has made its parts before any
          // of them is matched.
          try { doc.Regenerate(); }
          catch (Exception ex) { Log.Add("parts: " + ex.Message); }
          foreach (var v in ready) {
            // All the parts under the parents this cut was made on.
            var par = new List<Part>();
            foreach (var pid in v.Parents) {
              if (!made.TryGetValue(pid, out var po)) continue;
              par.AddRange(Children(doc, po));
            }
            // The division's source parts are matched among the children of all its parents, with
            // duplicate ids removed, at the same 0.5 tolerance.
            var kids = parts.Parts.Where(x => x.Maker == v.Maker).ToList();
            var pool = par.GroupBy(x => x.Id).Select(g => g.First()).ToList();
            int before = made.Count;
            try { Match(kids, pool, made, 0.5); } catch { }
            if (made.Count - before < kids.Count && divisionDiags++ < 6)
              Log.Add(string.Format("diag part division {0}: {1} lines, source {2} parts, made {3}, matched {4}; source e.g. [{5}] made e.g. [{6}]",
                v.Maker, v.Curves.Count, kids.Count, pool.Count, made.Count - before,
                string.Join(" | ", kids.Take(4).Select(x => BoxTextShort(x.Min, x.Max))),
                string.Join(" | ", pool.Take(4).Select(BoxTextShort))));
          }
        }
        int merged = 0;
        var doneMerges = new List<PartDto>();
        // Merges run after all divisions. Each one needs every source part made already, and at
        // least two of them.
        foreach (var m2 in parts.Parts.Where(x => x.Merged)) {
          var srcs = new List<ElementId>();
          foreach (var s in m2.Sources) { ElementId po; if (made.TryGetValue(s, out po)) srcs.Add(po); else { srcs = null; break; } }
          if (srcs == null || srcs.Count < 2) { Why("Parts: a merged part whose parts were not all made again is kept as a shape", row, T); continue; }
          try {
            if (!PartUtils.ArePartsValidForMerge(doc, srcs)) {
              Why("Parts: Revit would not merge some parts the same way, so they are kept as shapes", row, T); continue; }
            // The merged part is not taken from this call; it is found among the sources' children
            // after a regenerate below.
            PartUtils.CreateMergedPart(doc, srcs);
            merged++;
            doneMerges.Add(m2);
          }
          catch (Exception ex) { Why("Parts: Revit refused to merge some parts the same way, so they are kept as shapes", row, T); if (merged == 0) Log.Add(string.Format("diag part merge {0}: {1}", m2.Id, ex.Message)); }
        }
        if (doneMerges.Count > 0)
        {
          // After a regenerate each merged part is matched among the parts under its sources.
          try { doc.Regenerate(); } catch (Exception ex) { Log.Add("parts: " + ex.Message); }
          foreach (var dm in doneMerges)
          {
            var mp = new List<Part>();
            foreach (var s in dm.Sources)
              if (made.TryGetValue(s, out var po)) mp.AddRange(Children(doc, po));
            try { Match(new List<PartDto> { dm }, mp.GroupBy(x => x.Id).Select(g => g.First()).ToList(), made, 0.5); }
            catch { }
          }
        }
        Log.Tick(2, 4);
        // Matched parts take the original's state; parts Revit made that match nothing are hidden.
        var decided = new HashSet<ElementId>(made.Values);
        foreach (var kvs in made) {
          // Every key in made is a source part id, so partById always holds it.
          var dto = partById[kvs.Key];
          var pt = doc.GetElement(kvs.Value) as Part;
          if (pt == null) continue;
          // A part that was hidden stays hidden.
          try { if (dto.Excluded && !pt.Excluded) pt.Excluded = true; } catch { }
          // Its own material.
          ElementId mid;
          // Own material is set only when the material name is in mats.
          if (dto.OwnMaterial && dto.Material != null && mats.TryGetValue(dto.Material, out mid))
            try { pt.get_Parameter(OwnMat)?.Set(0); pt.get_Parameter(MatElem)?.Set(mid); }
            catch { }
        }
        int extra = 0;
        // Parts under the hosts that matched no source part are excluded and counted.
        foreach (var hid in can)
          foreach (var cid in PartUtils.GetAssociatedParts(doc, hid, false, true))
            if (!decided.Contains(cid) && doc.GetElement(cid) is Part p && !p.Excluded)
              try { p.Excluded = true; extra++; } catch { }
        int undiv = 0;
        foreach (var kvs in made) {
          var dto = partById[kvs.Key];
          // For each divided source part, its box deviation is kept for the check after commit.
          // One that got no children here is hidden.
          if (!dto.Divided) continue;
          var pt = doc.GetElement(kvs.Value) as Part;
          if (pt == null) continue;
          parentDev[kvs.Key] = BoxDev(dto.Min, dto.Max, pt.get_BoundingBox(null));
          try {
            if (!pt.Excluded && PartUtils.GetAssociatedParts(doc, pt.Id, true, false).Count == 0)
            { pt.Excluded = true; undiv++; }
          }
          catch { }
        }
        Log.Add(string.Format("parts: {0} hosts, {1} divisions made, {2} not, {3} merges, {4} parts matched, {5} extra parts excluded, {6} undivided parents hidden", can.Count, done, notDivided, merged, made.Count, extra, undiv));
        // The commit result decides everything after it: on failure nothing is real and every part
        // stays a shape.
        status = Preprocessor.Commit(t);
      }
      if (status != TransactionStatus.Committed) { Why("Parts: Revit refused the parts, so they are kept as shapes", row, T); return real; }

      // A host Revit removed while making its parts is taken off its tally.
      foreach (var kv in roots)
      {
        ElementId host;
        // A host id that no longer resolves is dropped from Rebuild.NewIds. Its category tally
        // loses one made, when it has one, and gains a failure.
        if (Rebuild.NewIds.TryGetValue(kv.Key, out host) && doc.GetElement(host) == null)
        {
          // The category is found by looking the source id up among walls, floors, roofs and
          // ceilings. A host in none of them is only dropped from NewIds.
          string catName = m.Walls.Any(w => w.Id == kv.Key) ? "Walls" : m.Floors.Any(f => f.Id == kv.Key) ? "Floors"
            : m.Roofs.Any(r => r.Id == kv.Key) ? "Roofs" : m.Ceilings.Any(c => c.Id == kv.Key) ? "Ceilings" : null;
          Rebuild.NewIds.Remove(kv.Key);
          if (catName != null)
          {
            if (T(catName).Made > 0) T(catName).Made--;
            T(catName).Fail(string.Format("{0} {1}: Revit removed it while making its parts, so it is not carried", catName.ToLowerInvariant().TrimEnd('s'), kv.Key));
            Log.Add(string.Format("diag parts: host {0} removed by Revit", kv.Key));
          }
        }
      }
      Log.Tick(3, 4);
      // A shape is given up only where a Revit part came out where its outline was;
      // parts well off it are hidden again and the shape is kept.
      var opt = new Options();
      // Visible parts too far from their shape, to be excluded again in a second transaction.
      var offPlace = new List<ElementId>();
      int okParts = 0;
      foreach (var kvs in made)
      {
        var pt = doc.GetElement(kvs.Value) as Part;
        double dev;
        // Divided parts are judged by their own source box. When the part still exists it is real;
        // more than 0.15 feet (about 4.6 cm) off is reported lossy but stays real.
        if (parentDev.TryGetValue(kvs.Key, out dev))
        {
          if (pt != null) { real.Add(kvs.Key); Rebuild.NewIds[kvs.Key] = kvs.Value; if (dev <= .15) T("Real: " + row).Made++; else T("Real: " + row).Lossy(string.Format("{0}: part {1} (divided) sits {2:0} cm off its source", row, kvs.Key, dev * 30.48)); }
          continue;
        }
        ShapeDto sh;
        // A part with no source shape is neither made real nor hidden again.
        if (!shapes.TryGetValue(kvs.Key, out sh)) continue;
        double off = double.MaxValue;
        // The largest corner gap between the shape's box and the part's solid box. An excluded or
        // missing part, a missing box, or an error leaves it at MaxValue.
        try { var ext = Rebuild.ShapeBox(m, sh); var pb = pt == null || pt.Excluded ? null : Rebuild.SolidBox(pt.get_Geometry(opt), Transform.Identity); if (ext != null && pb != null) off = new[] { pb.Min.X - ext.Item1.X, pb.Min.Y - ext.Item1.Y, pb.Min.Z - ext.Item1.Z, pb.Max.X - ext.Item2.X, pb.Max.Y - ext.Item2.Y, pb.Max.Z - ext.Item2.Z }.Max(Math.Abs); } catch { off = double.MaxValue; }
        // Up to 0.15 feet is a clean match; up to 0.5 feet (15.24 cm) is lossy but real; anything
        // farther is hidden again and the shape kept. For example, an offset of 0.3 gives a lossy
        // line reading 9 cm.
        if (off <= .15) { T("Real: " + row).Made++; real.Add(kvs.Key); Rebuild.NewIds[kvs.Key] = kvs.Value; okParts++; }
        else if (off <= .5) { T("Real: " + row).Lossy(string.Format("{0}: part {1} sits {2:0} cm off its source look", row, kvs.Key, off * 30.48)); real.Add(kvs.Key); Rebuild.NewIds[kvs.Key] = kvs.Value; okParts++; }
        else { if (pt != null) offPlace.Add(pt.Id); if (offPlace.Count <= 10) Log.Add(string.Format("diag part {0}: {1}; kept as a shape", kvs.Key, off == double.MaxValue ? "not checked" : string.Format("{0:0} cm off its look", off * 30.48))); }
      }
      if (offPlace.Count > 0)
      {
        // A separate transaction, since the main one has already committed; only parts that are
        // still visible are excluded.
        using (var t2 = new Transaction(doc, "CAM parts not where their look was"))
        {
          t2.Start(); Preprocessor.Attach(t2);
          foreach (var pid in offPlace) try { if (doc.GetElement(pid) is Part p && !p.Excluded) p.Excluded = true; } catch { }
          if (Preprocessor.Commit(t2) != TransactionStatus.Committed) Log.Add("parts: some parts off their look could not be hidden again");
        }
      }
      if (offPlace.Count > 0) Why("Parts: some did not come out where their look was, so their look is kept as a shape", row, T);
      Log.Add(string.Format("parts: {0} of {1} visible parts real, {2} off their look, {3:0} s", okParts, shapes.Count, offPlace.Count, (DateTime.Now - t0).TotalSeconds));
      Log.Tick(4, 4);
      return real;
    }

    // ---- verification helpers --------------------------------------------

    // A curve's ends rounded to the thousandth, to find the same line read twice.
    internal static string Key(CurveDto q)
    {
      // Each coordinate is rounded to three decimals, so an X of 1.23456 enters the key as 1.235.
      return string.Format("{0},{1},{2}|{3},{4},{5}", Math.Round(q.Start.X,3), Math.Round(q.Start.Y,3), Math.Round(q.Start.Z,3),
        Math.Round(q.End.X,3), Math.Round(q.End.Y,3), Math.Round(q.End.Z,3));
    }
    /// <summary>
    /// Key with the ends swapped, to match the same line read in the other direction.
    /// </summary>
    internal static string ReverseKey(CurveDto q) { return Key(new CurveDto { Start = q.End, End = q.Start }); }

    /// <summary>
    /// Keeps at most 20 distinct reasons on the tally named after the row; repeats and reasons
    /// beyond that are dropped.
    /// </summary>
    static void Why(string reason, string row, Func<string, Rebuild.Tally> T)
    {
      var s = T("Shape reasons: " + row);
      if (s.Why.Count < 20 && !s.Why.Contains(reason)) s.Why.Add(reason);
    }

    /// <summary>
    /// Boxes with two decimals; BoxTextShort below gives one.
    /// </summary>
    internal static string BoxText(P a, P b)
    { return a == null ? "none" : $"{a.X:0.00},{a.Y:0.00},{a.Z:0.00}..{b.X:0.00},{b.Y:0.00},{b.Z:0.00}"; }
    /// <summary>
    /// A part's bounding box in BoxText form, or "none" when the part has no box.
    /// </summary>
    internal static string BoxText(Part q)
    {
      var b = q.get_BoundingBox(null); return b != null ? BoxText(new P(b.Min.X, b.Min.Y, b.Min.Z), new P(b.Max.X, b.Max.Y, b.Max.Z)) : "none";
    }

    internal static string BoxTextShort(P a, P b)
    { return a == null ? "none" : $"{a.X:0.0},{a.Y:0.0},{a.Z:0.0}..{b.X:0.0},{b.Y:0.0},{b.Z:0.0}"; }
    /// <summary>
    /// The same as above with one decimal.
    /// </summary>
    internal static string BoxTextShort(Part q)
    {
      var b = q.get_BoundingBox(null); return b != null ? BoxTextShort(new P(b.Min.X, b.Min.Y, b.Min.Z), new P(b.Max.X, b.Max.Y, b.Max.Z)) : "none";
    }
  }
}
