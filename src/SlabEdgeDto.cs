/*
 * Holds a slab edge's data as public fields, with no behaviour of its own.
 */
using System.Collections.Generic;

namespace Cam.Downgrade {
  public class SlabEdgeDto {
    public long Id;
    public long Floor;
    public string Type;
    /// <summary>
    /// Starts empty rather than null, so callers can add to it directly; Edges does the same.
    /// </summary>
    public List<List<CurveDto>> Profile = new List<List<CurveDto>>();
    public string ProfileFamily, ProfileType;
    public string Material;
    public double HOffset, VOffset, Angle;
    public bool HFlip, VFlip;
    public P Min, Max;
    public List<CurveDto> Edges = new List<CurveDto>();
  }
}
