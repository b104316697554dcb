/*
 * Plain data for parts as Parts.Read records them and Parts.Build replays them: every part with
 * its sources and state, plus one entry per part maker.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public class PartsDto
    {
        public List<PartDto> Parts = new List<PartDto>();
        public List<PartDivideDto> Divides = new List<PartDivideDto>();
    }

    public class PartDto
    {
        public long Id, Root;
        public int Depth;
        public bool Excluded, Merged, Divided;
        /// <summary>
        /// Stays -1 until Read finds the part's maker.
        /// </summary>
        public long Maker = -1;
        public List<long> Sources = new List<long>();
        public string Material;
        public bool OwnMaterial;
        public P Min, Max;
    }

    public class PartDivideDto
    {
        public long Maker;
        public P Origin, XVec, YVec;
        public double Gap;
        public bool Pattern, Profile;
        public int Depth;
        public bool FromParts, FromSketch;
        public List<long> Parents = new List<long>();
        /// <summary>
        /// Null when the division cannot be carried; empty only while Read is still looking for
        /// curves.
        /// </summary>
        public List<CurveDto> Curves = new List<CurveDto>();
        public Dictionary<long, double> Refs = new Dictionary<long, double>();
    }
}
