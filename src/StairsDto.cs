/*
 * Plain data holders for stairs and railings. A stairs record holds its runs, each with a curve
 * path, and its landings, each with a curve loop. A railing carries its own path. Both list part
 * ids as numbers.
 */
using System.Collections.Generic;

namespace Cam.Downgrade
{
    public class RunDto
    {
        public double Width;
        public double Base;
        public double Top;
        public int Risers;
        public int Justify;
        public bool Straight;
        public List<CurveDto> Path = new List<CurveDto>();
    }
    public class LandingDto
    {
        public double Base;
        public List<CurveDto> Loop = new List<CurveDto>();
    }
    public class StairsDto
    {
        public long Id;
        public string Type;
        public double BaseOffset;
        public double TopOffset;
        public int Risers;
        public double RiserHeight;
        public double TreadDepth;
        public double BaseZ;
        public double TopZ;
        /// <summary>
        /// Level ids start at -1 rather than 0 until set.
        /// </summary>
        public long BaseLevelId = -1;
        public long TopLevelId = -1;
        public List<RunDto> Runs = new List<RunDto>();
        public List<LandingDto> Landings = new List<LandingDto>();
        public List<long> Parts = new List<long>();
    }
    public class RailingDto
    {
        public long Id;
        public string Type;
        public double Offset;
        public double TopRailHeight;
        public bool Flipped;
        public long LevelId = -1;
        /// <summary>
        /// Host and level ids default to -1 when not assigned.
        /// </summary>
        public long HostId = -1;
        public List<CurveDto> Path = new List<CurveDto>();
        public List<long> Parts = new List<long>();
    }
}
