using System;
using System.IO;
using System.Reflection;
using Xunit;

// Every test reads and writes the same scratch HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlimBlink.Tests
{
    static class Scratch
    {
        // The run settings point HOME here; anything else would be the real user's home.
        public static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME") ?? "";
                if (!home.EndsWith("scratch-home")) throw new InvalidOperationException("tests need the scratch HOME from the run settings, not " + home);
                return home;
            }
        }

        public static void Reset()
        {
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
            Environment.CurrentDirectory = Home;
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        public static string LogText()
        {
            return File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : "";
        }
    }
}
