// Stand-in for the Unity engine: Debug logging (to the console) and Screen.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("[Unity Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Unity Exception] " + exception);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
