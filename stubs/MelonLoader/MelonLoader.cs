// Stand-in for MelonLoader: the mod base class, the logger and the assembly attributes. A runner plays the loader:
// it builds the mod, calls Setup, then the On* callbacks.
using System;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) { Type = type; Name = name; Version = version; Author = author; }
        public Type Type { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        // The loader's part: hands the mod its logger and Harmony instance before OnInitializeMelon.
        public void Setup(MelonLogger.Instance logger, HarmonyLib.Harmony harmony) { LoggerInstance = logger; HarmonyInstance = harmony; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        // Every line any logger wrote, in order (the static Msg/Warning/Error and all Instances).
        public static readonly List<string> Lines = new List<string>();

        static void Write(string prefix, string level, object text)
        {
            string line = (prefix == null ? "" : "[" + prefix + "] ") + level + text;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public static void Msg(object text) => Write(null, "", text);
        public static void Warning(object text) => Write(null, "[Warning] ", text);
        public static void Error(object text) => Write(null, "[Error] ", text);

        public class Instance
        {
            public Instance(string name) { Name = name; }
            public string Name { get; }
            public readonly List<string> Lines = new List<string>();
            void Write(string level, object text)
            {
                lock (Lines) Lines.Add(level + text);
                MelonLogger.Write(Name, level, text);
            }
            public void Msg(object text) => Write("", text);
            public void Warning(object text) => Write("[Warning] ", text);
            public void Error(object text) => Write("[Error] ", text);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The runner may point this elsewhere; by default a UserData folder under the current directory.
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
