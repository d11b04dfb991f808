using Bars.Gameplay;

// FaceOffFrame — per-frame face animation state: morph weights, gaze angles and blink flag.
namespace Bars.Gameplay
{
    /// <summary>
    /// weights holds the morph weights; gazeYaw and gazePitch are the gaze angles.
    /// </summary>
    public sealed class FaceOffFrame
    {
        public float[] weights;
        public float gazeYaw;
        public float gazePitch;
        public bool blinking;
    }
}
