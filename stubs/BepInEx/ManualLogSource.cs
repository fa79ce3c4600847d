// Stand-in for the plugin loader's logging (BepInEx.Logging): a log source that prints and keeps its lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Driver: every line logged by any source, as "[Info   : Source] text".</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Driver: print each line to the console as well (default true).</summary>
        public static bool Echo = true;

        readonly string _source;

        internal ManualLogSource(string sourceName) => _source = sourceName;

        public void LogDebug(object data) => Log("Debug  ", data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        void Log(string level, object data)
        {
            string line = "[" + level + ": " + _source + "] " + data;
            lock (Lines)
            {
                Lines.Add(line);
                if (Echo) Console.WriteLine(line);
            }
        }
    }
}
