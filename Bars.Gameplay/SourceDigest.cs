/*
 * Serializable record that pairs a path string with a SHA-256 digest string.
 */
using System;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class SourceDigest
    {
        public string path;
        public string sha256;
    }
}
