// Stand-in for the mod loader (BepInEx): a log source that prints "[Level  :Source] text" lines to the console.
using System;

namespace BepInEx.Logging {
    public class ManualLogSource {
        private static readonly object Gate = new object();

        private readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) {
            lock (Gate) {
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
                Console.Out.Flush();
            }
        }
    }
}
