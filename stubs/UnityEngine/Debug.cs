// Plain stand-in for the game engine's scripting API (not the engine): Debug (console logging) and SerializeField.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static string Text(object message) { return message == null ? "Null" : message.ToString(); }

        public static void LogWarning(object message) { Console.Error.WriteLine("[Warning] " + Text(message)); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + Text(message)); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
