using System;
using UnityEngine;

namespace Bars
{
    /// <summary>
    /// A sliding door on a track.
    ///
    /// The leaf moves along its own local X by <see cref="travel"/> and stops there.
    /// The shut position is wherever the leaf was placed; the track is the leaf's
    /// own motion, so no second object has to be kept aligned with the first by hand.
    ///
    /// Every state is observable (<see cref="IsOpen"/>, <see cref="IsShut"/>).
    /// </summary>
    public sealed class BarsSlidingDoor : MonoBehaviour
    {
        [Tooltip("How far the leaf travels. A slider clears its own opening and no more.")]
        public float travel = 1.24f;

        [Tooltip("Metres per second. Detention sliders are unhurried, and the sound of one is a warning.")]
        public float speed = 0.55f;

        [SerializeField] bool open;

        [Tooltip("Closed in the walkthrough when the space beyond has no review interior.")]
        public bool reviewAccessible = true;

        Vector3 shut;
        float position;
        bool initialized;

        void Awake() => Initialize();

        void Initialize()
        {
            if (initialized) return;
            // The shut position is captured once, so moving the transform afterwards without
            // restoring shifts the whole track.
            shut = transform.localPosition;
            position = open ? 1f : 0f;
            initialized = true;
            Apply();
        }

        /// <summary>Raised when the wanted state changes, before the leaf has moved.</summary>
        public static event Action<BarsSlidingDoor, bool> Moved;

        public void SetOpen(bool wanted)
        {
            // Called here as well as in Awake so calls made before Awake still capture the placed
            // position first.
            Initialize();
            var changed = open != wanted;
            open = wanted;
            if (changed)
                Moved?.Invoke(this, wanted);
        }

        /// <summary>
        /// Puts the leaf straight into the given state.
        /// No Moved event and no animation: this is restoration, not a decision.
        /// </summary>
        public void RestoreOpen(bool wanted)
        {
            Initialize();
            open = wanted;
            position = wanted ? 1f : 0f;
            Apply();
        }

        /// <summary>
        /// Both can be false while the leaf is moving; the tolerances absorb float drift from
        /// MoveTowards.
        /// </summary>
        public bool IsOpen  => open && position >= 0.999f;
        public bool IsShut  => !open && position <= 0.001f;

        void Update()
        {
            float wanted = open ? 1f : 0f;
            if (Mathf.Approximately(position, wanted)) return;

            position = BarsMotion.Reduced
                     ? wanted
                     : Mathf.MoveTowards(position, wanted, speed / Mathf.Max(0.01f, travel) * Time.deltaTime);
            Apply();
        }

        void Apply()
            => transform.localPosition = shut + transform.localRotation * (Vector3.right * travel * position);
    }
}
