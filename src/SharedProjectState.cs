using System;
using System.IO;

namespace DordaNo
{
    /// <summary>
    /// Flow projects of a profile are folders directly under its profile folder, each holding a
    /// flow_prompts.json with the project's title and id.
    /// </summary>
    public static class SharedProjectState
    {
        public const string PromptsFileName = "flow_prompts.json";

        /// <summary>The profile's project folder whose flow_prompts.json was written last, or "".</summary>
        public static string ResolveActiveProjectPath(string profileFolder)
        {
            if (string.IsNullOrEmpty(profileFolder) || !Directory.Exists(profileFolder)) return "";
            string best = "";
            DateTime bestTime = DateTime.MinValue;
            foreach (string dir in Directory.GetDirectories(profileFolder))
            {
                string file = Path.Combine(dir, PromptsFileName);
                if (!File.Exists(file)) continue;
                DateTime t = File.GetLastWriteTimeUtc(file);
                if (t > bestTime) { bestTime = t; best = dir; }
            }
            return best;
        }
    }
}
