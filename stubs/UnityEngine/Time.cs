// Stand-in for Unity's Time: clocks that move only when a caller sets them. Setting time runs due Invoke calls.
namespace UnityEngine
{
    public static class Time
    {
        private static float s_time;

        public static float time
        {
            get => s_time;
            set
            {
                s_time = value;
                MonoBehaviour.RunDue();
            }
        }

        public static float deltaTime { get; set; }
        public static int frameCount { get; set; }
    }
}
