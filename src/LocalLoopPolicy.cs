/*
 * Public two-option setting: LocalAppearance or SkipPreset, with LocalAppearance as the zero
 * default.
 */
namespace EmotePersonalityOverhaul;

public enum LocalLoopPolicy
{
    LocalAppearance,
    SkipPreset
}
