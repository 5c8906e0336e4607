// Stand-in for the Unity engine: Debug logging (to the console), Application and Screen.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Unity Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Unity Exception] " + exception);
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
