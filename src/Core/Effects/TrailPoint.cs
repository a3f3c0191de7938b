/*
 * A mutable record for one trail point. It is a class, so TrailEffect.Update changes Age and Alpha
 * in place through the list.
 */
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects;

internal sealed class TrailPoint
{
    public RawVector2 Position { get; set; }
    public float Alpha { get; set; }
    public float Age { get; set; }
    public float Seed { get; set; }
    public float StampSizeFactor { get; set; }
    public float StampRotation { get; set; }
    public float[] StampEdgeNoise { get; set; }
    public int PointId { get; set; }
}
