/*
 * Plain record of Ken Burns start and end centers and scales, interpolation kind and move speed;
 * unassigned fields stay zero.
 */
namespace AudioPlayback
{
    public class PresetAnimationConfiguration
    {
        public float kenBurnsCenterStartX;
        public float kenBurnsCenterStartY;
        public float kenBurnsCenterEndX;
        public float kenBurnsCenterEndY;
        public float kenBurnsScaleStart;
        public float kenBurnsScaleEnd;
        public KenBurnsInterpolation kenBurnsInterpolation;
        public float moveSpeed;
    }
}
