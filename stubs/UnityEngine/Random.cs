// Stand-in for Unity's Random (UnityEngine): a seedable System.Random behind Unity's calls.
namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// The stub starts from a fixed seed, so runs repeat even without InitState. Unity seeds
        /// its generator randomly at startup.
        /// </summary>
        private static System.Random s_random = new System.Random(1234);

        public static void InitState(int seed) => s_random = new System.Random(seed);

        // In [0, 1], both ends included as in Unity.
        public static float value => (float)(s_random.Next(0, 16777217) / 16777216.0);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
