// Stand-in for Unity's ParticleSystem value types (MinMaxCurve, MinMaxGradient, Burst, EmitParams, Particle): they hold what
// the game sets and give the stand-in simulation its per-particle numbers.
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        /// <summary>
        /// Unity's two-curve mode has no kind here.
        /// </summary>
        internal enum CurveKind { Constant, Curve, TwoConstants }

        public struct MinMaxCurve
        {
            /// <summary>
            /// Unity exposes the mode and constants as public properties; here they are internal
            /// fields.
            /// </summary>
            internal CurveKind kind;
            internal float min;
            internal float max;            // the constant when kind is Constant
            internal AnimationCurve curve; // the stand-in cannot read curve keys back: a curve counts as its multiplier

            public MinMaxCurve(float constant)
            {
                kind = CurveKind.Constant; min = constant; max = constant; curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                kind = CurveKind.TwoConstants; this.min = min; this.max = max; curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                kind = CurveKind.Curve; min = multiplier; max = multiplier; this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // rnd in [0,1] picks between the two constants.
            internal float Evaluate(float rnd) => kind == CurveKind.TwoConstants ? min + (max - min) * rnd : max;

            internal float Largest => Math.Max(min, max);
        }

        /// <summary>
        /// Unity's two-gradient and random-colour modes have no kind here.
        /// </summary>
        internal enum GradientKind { Color, Gradient, TwoColors }

        public struct MinMaxGradient
        {
            internal GradientKind kind;
            internal Color colorMin;
            internal Color colorMax;       // the colour when kind is Color
            internal Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                kind = GradientKind.TwoColors; colorMin = min; colorMax = max; gradient = null;
            }

            public static implicit operator MinMaxGradient(Color color) =>
                new MinMaxGradient { kind = GradientKind.Color, colorMin = color, colorMax = color };

            public static implicit operator MinMaxGradient(Gradient gradient) =>
                new MinMaxGradient { kind = GradientKind.Gradient, gradient = gradient, colorMin = Color.white, colorMax = Color.white };

            // t: position along the gradient (0..1); rnd picks between two colours.
            internal Color Evaluate(float t, float rnd)
            {
                switch (kind)
                {
                    case GradientKind.TwoColors: return Color.Lerp(colorMin, colorMax, rnd);
                    case GradientKind.Gradient: return gradient != null ? gradient.Evaluate(t) : Color.white;
                    default: return colorMax;
                }
            }
        }

        public struct Burst
        {
            /// <summary>
            /// Unity's Burst also has public time and count, cycleCount, repeatInterval and
            /// probability; none exist here.
            /// </summary>
            internal float time;
            internal MinMaxCurve count;

            public Burst(float _time, short _count)
            {
                time = _time; count = new MinMaxCurve(_count);
            }

            public Burst(float _time, MinMaxCurve _count)
            {
                time = _time; count = _count;
            }
        }

        // Each value overrides the system's own only when it has been set, as in Unity.
        public struct EmitParams
        {
            /// <summary>
            /// Unity's EmitParams has more settable values, such as angularVelocity and randomSeed.
            /// </summary>
            internal Vector3 m_position, m_velocity;
            internal float m_rotation, m_startLifetime, m_startSize;
            internal Color32 m_startColor;
            internal bool hasPosition, hasVelocity, hasRotation, hasLifetime, hasSize, hasColor;

            public Vector3 position { get => m_position; set { m_position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_velocity; set { m_velocity = value; hasVelocity = true; } }
            public float rotation { get => m_rotation; set { m_rotation = value; hasRotation = true; } }
            public float startLifetime { get => m_startLifetime; set { m_startLifetime = value; hasLifetime = true; } }
            public float startSize { get => m_startSize; set { m_startSize = value; hasSize = true; } }
            public Color32 startColor { get => m_startColor; set { m_startColor = value; hasColor = true; } }
        }

        public struct Particle
        {
            internal Vector3 m_position;     // in the system's simulation space
            /// <summary>
            /// Unity exposes these as public properties; here only position is one.
            /// </summary>
            internal Vector3 velocity;
            internal float rotation;
            internal float startLifetime;
            internal float remainingLifetime;
            internal float startSize;
            internal Color32 startColor;

            public Vector3 position { get => m_position; set => m_position = value; }
        }
    }
}
