/*
 * String constants naming the face-off attachment points for head, eyes, mouth, lashes, hair and
 * each eye.
 */
namespace Bars.Gameplay
{
    public static class FaceOffAttachNames
    {
        public const string Head = "FaceOffHead", Eyes = "FaceOffEyes", Mouth = "FaceOffMouth";
        public const string Lashes = "FaceOffLashes", Hair = "FaceOffHair", HairCards = "FaceOffHairCards";
        public const string EyeLeft = "FaceOffEye_L", EyeRight = "FaceOffEye_R";
    }
}
