/*
 * Computes the axis-aligned box of a shape's flat x,y,z vertex list, using a referenced
 * definition's vertices and the shape's transform when one resolves.
 */
using System;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        /// <summary>Transformed bbox corners for one shape.</summary>
        internal static Tuple<XYZ, XYZ> ShapeBox(CamModel m, ShapeDto s)
        {
            // Geometry comes from m.Defs when Def names an entry there, otherwise from the shape
            // itself.
            ShapeDto d = (s.Def != null && m.Defs.TryGetValue(s.Def, out var dd)) ? dd : s;
            // Fewer than three values means no complete point, so null is returned.
            if (d.V.Count < 3) return null;
            var tf = d != s ? s.Tf : null;
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            for (int i = 0; i + 2 < d.V.Count; i += 3)
            {
                double x = d.V[i], y = d.V[i + 1], z = d.V[i + 2];
                if (tf != null)
                {
                    // tf stores translation first, then columns; point (1,0,0) becomes
                    // (tf[0]+tf[3], tf[1]+tf[4], tf[2]+tf[5]).
                    double nx = tf[0] + tf[3] * x + tf[6] * y + tf[9] * z;
                    double ny = tf[1] + tf[4] * x + tf[7] * y + tf[10] * z;
                    double nz = tf[2] + tf[5] * x + tf[8] * y + tf[11] * z;
                    x = nx; y = ny; z = nz;
                }
                mnx = Math.Min(mnx, x); mny = Math.Min(mny, y); mnz = Math.Min(mnz, z);
                mxx = Math.Max(mxx, x); mxy = Math.Max(mxy, y); mxz = Math.Max(mxz, z);
            }
            return Tuple.Create(new XYZ(mnx, mny, mnz), new XYZ(mxx, mxy, mxz));
        }
    }
}
