/*
 * The body model a face-off entry names; entry validation matches it against
 * FaceOffCache.BodyModel.
 */
using System;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class FaceOffBody
    {
        public string model;
    }
}
