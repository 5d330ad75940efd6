/*
 * Holds an editable snapshot of one preset's enabled flag and per-category values, reports whether
 * it differs from the stored preset, commits it, and builds a look by layering the chosen values
 * over a copy of a base look.
 */
using System.Linq;

namespace EmotePersonalityOverhaul;

// Working copy of a preset. Edits stay here until Save writes them back to the preset.
internal sealed class Draft {
    private readonly Preset saved;
    internal bool Enabled;
    /// <summary>
    /// One entry per category, in Category.All order; a negative value means keep the original,
    /// because Look skips it, and unselectable values are skipped too.
    /// </summary>
    internal readonly int[] Values;

    internal Draft(Preset saved) {
        this.saved = saved;
        Enabled = saved.Enabled.Value;
        Values = saved.Values
            .Select(v => v.Value)
            .ToArray();
    }

    // Exact persisted comparison prevents Apply from writing an unchanged preset.
    internal bool Dirty =>
        Enabled != saved.Enabled.Value
        || !Values.SequenceEqual(saved.Values
            .Select(v => v.Value));

    internal void Save() => saved.Commit(Enabled, Values);

    // Writes every chosen value into a copy of the original look; the original stays untouched.
    internal CharacterCustomizationData Look(CharacterCustomizationData original) {
        CharacterCustomizationData data = Category.Copy(original);
        for (int i = 0; i < Values.Length; i++)
            if (Values[i] >= 0 && Category.All[i].Selectable(Values[i]))
                Category.All[i].Write(data, Values[i]);
        return data;
    }
}
