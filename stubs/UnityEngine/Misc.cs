// Stand-in for Unity's small static helpers: Random, GUIUtility (the clipboard) and ColorUtility.
namespace UnityEngine
{
    /// <summary>
    /// Random draws from one shared System.Random.
    /// </summary>
    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        // Integer range: min inclusive, max exclusive.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f)
                        return v;
                }
            }
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only an in-memory string here; Unity's reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }
}
