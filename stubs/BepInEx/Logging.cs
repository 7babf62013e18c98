// Stand-in for BepInEx's log source (BepInEx.Logging), writing as BepInEx's console does.
using System;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes to the console directly; BepInEx's log sources go through registered
            // listeners.
            System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}
