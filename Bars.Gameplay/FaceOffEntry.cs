using System;

namespace Bars.Gameplay
{
    /// <summary>A face-off pack's entry file: the GLB it belongs to and the body it was built for.</summary>
    [Serializable]
    public sealed class FaceOffEntry
    {
        public BankAsset glb;
        public FaceOffBody body;

        /// <summary>Throws when the entry does not name a GLB by size and digest, or a body model.</summary>
        public void Validate()
        {
            if (glb == null || glb.bytes <= 0L || !CharacterUniverseRules.IsSha256(glb.sha256))
                throw new ArgumentException("the entry names no GLB by size and digest");
            if (body == null || !FaceOffCache.BodyModel.IsMatch(body.model ?? ""))
                throw new ArgumentException("the entry names no body model");
        }
    }

}
