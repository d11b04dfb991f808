using System;

namespace Bars.Gameplay {
    /// <summary>
    /// A primitive's vertex attributes, by glTF key: each the index of the accessor holding it,
    /// or -1 where the file has none.
    /// </summary>
    [Serializable]
    public sealed class GltfAttributes {
        public int POSITION   = -1;
        public int NORMAL     = -1;
        public int TEXCOORD_0 = -1;
        public int JOINTS_0   = -1;
        public int WEIGHTS_0  = -1;
    }
}
