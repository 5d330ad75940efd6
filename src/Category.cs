/*
 * Maps the eight character customization slots to one table of getter and setter pairs, so a look
 * can be copied, compared and stepped through without naming each field. Copy and Same walk All to
 * read or write every slot. Selectable asks the Customization and AchievementManager singletons
 * whether an option index may be chosen. Label names an index for display, and Cycle steps an
 * index through the options plus a -1 slot meaning "keep the original", skipping whatever
 * Selectable rejects.
 */
using System;
using System.Linq;
using Zorro.Core;

namespace EmotePersonalityOverhaul;

internal sealed class Category
{
    internal readonly Customization.Type Type;
    internal readonly string Name;
    /// <summary>
    /// Read and Write are a matched pair on one index field, so writing a value and reading it back
    /// returns the same value.
    /// </summary>
    internal readonly Func<CharacterCustomizationData, int> Read;
    internal readonly Action<CharacterCustomizationData, int> Write;

    /// <summary>
    /// Private, so the eight entries in All are the only instances.
    /// </summary>
    private Category(Customization.Type type, string name,
        Func<CharacterCustomizationData, int> read, Action<CharacterCustomizationData, int> write)
    {
        Type = type; Name = name; Read = read; Write = write;
    }

    internal static readonly Category[] All =
    {
        new(Customization.Type.eyes, "Eyes", x => x.currentEyes, (x, v) => x.currentEyes = v),
        new(Customization.Type.mouth, "Mouth", x => x.currentMouth, (x, v) => x.currentMouth = v),
        new(Customization.Type.accessory, "Accessory", x => x.currentAccessory, (x, v) => x.currentAccessory = v),
        new(Customization.Type.skin, "Skin", x => x.currentSkin, (x, v) => x.currentSkin = v),
        new(Customization.Type.hat, "Hat", x => x.currentHat, (x, v) => x.currentHat = v),
        new(Customization.Type.outfit, "Outfit", x => x.currentOutfit, (x, v) => x.currentOutfit = v),
        new(Customization.Type.sash, "Sash", x => x.currentSash, (x, v) => x.currentSash = v),
        new(Customization.Type.medal, "Medal", x => x.currentMedal, (x, v) => x.currentMedal = v)
    };

    /// <summary>
    /// Only the eight slot indices listed in All are carried over; anything else on the data stays
    /// as a fresh instance leaves it.
    /// </summary>
    internal static CharacterCustomizationData Copy(CharacterCustomizationData source)
    {
        var copy = new CharacterCustomizationData();
        foreach (Category category in All) category.Write(copy, category.Read(source));
        return copy;
    }

    /// <summary>
    /// False when either side is null, including when both are; otherwise true only if all eight
    /// slot indices match.
    /// </summary>
    internal static bool Same(CharacterCustomizationData a, CharacterCustomizationData b) =>
        a != null && b != null && All.All(c => c.Read(a) == c.Read(b));

    /// <summary>
    /// An index passes only if the singleton exists, the index is in range, and the option is
    /// present and not locked; stat and medal gates come after that.
    /// </summary>
    internal bool Selectable(int index)
    {
        Customization customization = Singleton<Customization>.Instance;
        if (!customization || index < 0) return false;
        CustomizationOption[] options = customization.GetList(Type);
        if (options == null || index >= options.Length) return false;
        CustomizationOption option = options[index];
        if (!option || option.testLocked || option.IsLocked) return false;
        // An option gated on a Steam stat is rejected when the stat can't be read at all, not only
        // when it is below the required value.
        if (option.requiresSteamStat && (!Singleton<AchievementManager>.Instance.GetSteamStatInt(option.requiredSteamStat, out int stat) ||
                                         stat < option.requiredSteamStatValue)) return false;
        // Medals accept only indices 0 and 1, and index 1 also needs
        // AllSixtyFourAchievementsUnlocked; any other slot passes here.
        return Type != Customization.Type.medal || index <= 1 &&
               (index == 0 || Singleton<AchievementManager>.Instance.AllSixtyFourAchievementsUnlocked());
    }

    internal string Label(int index)
    {
        if (index == -1) return "Keep Original";
        CustomizationOption[] options = Singleton<Customization>.Instance ? Singleton<Customization>.Instance.GetList(Type) : null;
        // An out-of-range index or an empty option still gets a label carrying its index instead
        // of throwing.
        return options is null || index < 0 || index >= options.Length || !options[index]
            ? $"Unavailable  [#{index}]" : $"{options[index].name}  [#{index}]";
    }

    internal int Cycle(int index, int delta)
    {
        CustomizationOption[] options = Singleton<Customization>.Instance ? Singleton<Customization>.Instance.GetList(Type) : null;
        // An index outside -1 to Length-1 returns -1 without cycling.
        if (options is null || index < -1 || index >= options.Length) return -1;
        // Walk until something can be worn; -1 (keep the original) is always a stop.
        for (int step = 0; step <= options.Length; step++)
        {
            // Positions -1 to N-1 are shifted up by one, wrapped modulo N+1, then shifted back;
            // with N = 3, index 2 and delta +1 give (2+1+1+4) % 4 - 1 = -1, and index -1 gives 0.
            index = (index + 1 + delta + options.Length + 1) % (options.Length + 1) - 1;
            if (index == -1 || Selectable(index)) return index;
        }
        return -1;
    }
}
