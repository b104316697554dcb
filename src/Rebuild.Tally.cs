/*
 * Shared helpers for the partial Rebuild class: an outcome tally that keeps a capped list of
 * reasons, a lookup key, a proximity test, a copy handler that keeps destination types on name
 * clashes, and file and vertex lookups.
 */
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
  public static partial class Rebuild
  {
    internal class Tally
    {
      public int Made, Failed, Loss;
      public List<string> Why = new List<string>();
      /// <summary>
      /// At most 20 reasons are kept; further failures are only counted.
      /// </summary>
      public void Fail(string w) { Failed++; if (Why.Count < 20) Why.Add(w); }
      public void Lossy(string w)
      {
        Loss++;
        // Once 20 reasons are held, losses up to the 150th go to Log instead.
        if (Why.Count < 20) Why.Add(w);
        else if (Loss <= 150) Log.Add("loss: " + w);
      }
    }

    internal static string LookKey(PanelDto p) { return p.Kind + "|" + p.Type + "|" + p.Material; }
    internal static bool Near(XYZ a, P b, double tol) { return a.DistanceTo(X(b)) < tol; }

    class UseDestinationTypes : IDuplicateTypeNamesHandler
    {
      public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
      {
        return DuplicateTypeAction.UseDestinationTypes;
      }
    }
    class FamilyPlacement
    {
      public string Def;
      public double Angle;
      public bool Free;
      public XYZ Origin;
    }

    /// <summary>
    /// Partial means some but not all segments have midpoints, e.g. 2 of 5 gives true.
    /// </summary>
    internal static bool IsPartialGridLine(GridLineDto g) { return g.AllSegments > 0 && g.SegmentMids.Count > 0 && g.SegmentMids.Count < g.AllSegments; }
    static string FirstExisting(string[] rel, string root)
    {
      foreach (var d in rel)
      {
        var p = Path.Combine(root, d);
        // The first existing path in rel's order wins; null if none exists.
        if (File.Exists(p)) return p;
      }
      return null;
    }

    static XYZ Vertex(int k, ShapeDto s)
    {
      // V is a flat x,y,z array, so vertex k starts at index 3k; k=2 reads indices 6 to 8.
      return new XYZ(s.V[3 * k], s.V[3 * k + 1], s.V[3 * k + 2]);
    }
  }
}
