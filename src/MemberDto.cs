/*
 * Plain data holder for one member's identity, placement, geometry, bounds, level links and size
 * parameters, with no behavior.
 */
using System.Collections.Generic;

namespace Cam.Downgrade {
  public class MemberDto {
    public long Id;
    public bool Column;
    public string Family, Type;
    public CurveDto Line;
    public P Point;
    public double Rotation, BaseOffset, TopOffset;
    public bool Slanted;
    public P Min, Max;
    /// <summary>
    /// Both level ids stay -1 unless assigned, so -1 means no level was set.
    /// </summary>
    public long LevelId = -1, TopLevelId = -1;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<FamParamDto> Sizes = new List<FamParamDto>();
  }
}
