using System;
using System.IO;

namespace LethalGoHome
{
    // Public files live in <plugin>/GameAssets. Loaders also keep a flat fallback so
    // a user who extracts the release zip directly in plugins keeps working.
    internal static class AssetPaths
    {
        internal static string Resolve(string relative)
            => Resolve(Plugin.PluginDir, relative);

        internal static string Resolve(string pluginDir, string relative)
        {
            // The nested path is returned even when neither file exists, so callers' existence
            // checks and warnings point at the expected layout.
            string nested = Path.Combine(pluginDir, "GameAssets", relative);
            if (File.Exists(nested)) return nested;
            // The fallback keeps only the file name, so any subfolders in relative are dropped.
            string flat = Path.Combine(pluginDir,
                Path.GetFileName(relative));
            return File.Exists(flat) ? flat : nested;
        }

        // The suit texture may sit directly in plugins. Copy it into the moresuits
        // folder beside the DLL without overwriting a suit that is already there.
        internal static void RestoreFlatSuit()
        {
            try
            {
                string flatObj = Path.Combine(Plugin.PluginDir, "Rabbid.png");
                if (!File.Exists(flatObj)) return;
                string nested = Path.Combine(Plugin.PluginDir, "moresuits",
                    "Rabbid.png");
                // A suit already in moresuits is never replaced.
                if (File.Exists(nested)) return;  // the maintained public layout exists
                Directory.CreateDirectory(Path.GetDirectoryName(nested));
                // Overwrite is off. If the file appears between the check and the copy, the
                // IOException only produces the warning below.
                File.Copy(flatObj, nested, false);
                Plugin.Log.LogInfo("Restored the Rabbid suit folder from a flattened installation.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not restore the Rabbid suit folder: " + e.Message);
            }
        }
    }
}
