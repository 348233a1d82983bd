// Stands in for the BepInEx plug-in loader: a named log. Each line goes to standard output as
// "[Level:Source] message".
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogFatal(object data) { Log("Fatal", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogDebug(object data) { Log("Debug", data); }

        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
