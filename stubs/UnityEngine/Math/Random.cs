// Stand-in for Unity's math types (UnityEngine.Random): a seeded System.Random, fixed default seed so runs are deterministic.

namespace UnityEngine
{
    public static class Random
    {
        const int DefaultSeed = 0x5eed;
        static System.Random rng = new System.Random(DefaultSeed);

        public static void InitState(int seed)
        {
            rng = new System.Random(seed);
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value
        {
            get { return (float)(rng.Next() / (double)(int.MaxValue - 1)); }
        }

        /// <summary>A float between min and max, both included (min above max works the other way round).</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>An int in [min, max); when max is below min, in (max, min]; min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive) return rng.Next(minInclusive, maxExclusive);
            if (maxExclusive < minInclusive) return rng.Next(maxExclusive, minInclusive) + 1;
            return minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get { return onUnitSphere * Mathf.Pow(value, 1f / 3f); }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), angle = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
            }
        }

        /// <summary>A uniformly distributed random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = Range(0f, 2f * Mathf.PI), u3 = Range(0f, 2f * Mathf.PI);
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return Quaternion.Normalize(new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3)));
            }
        }
    }
}
