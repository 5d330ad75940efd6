/*
 * Copies an older settings file to the new path once, only when the old one exists and the new one
 * does not, and reports whether the copy was made.
 */
using System;
using System.IO;

namespace EmotePersonalityOverhaul;

// One-time settings import only.
internal static class LegacySettings {
    internal const string PreviousId = "IxriVik.EmotePresence";

    internal static bool Import(string oldPath, string newPath) {
        if (!File.Exists(oldPath) || File.Exists(newPath)) return false;
        string temp = newPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // Copy+Move never overwrites a hand-edited file and is safe across volumes.
            File.Copy(oldPath, temp);
            try {
                File.Move(temp, newPath);
            } catch (IOException) when (File.Exists(newPath)) {
                return false; // another instance won; never overwrite that file
            }
            return true;
        } finally {
            // Removes the temporary copy whenever the move did not complete.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
