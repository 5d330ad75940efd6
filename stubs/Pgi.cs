// Stand-in for the other mod that the plug-in integrates with, written for this project from what
// the plug-in reads of it: its GUID, its static EmoteLoopMode setting and the replay method that
// sends RPCA_PlayRemove again. It is not the build that the plug-in's adapter pins.
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;

namespace PeakGeneralImprovements
{
    public enum EmoteLoopMode { None, NetworkedLooping, LocalLooping }

    [BepInPlugin("ShaosilGaming.PeakGeneralImprovements", "PeakGeneralImprovements", "1.0.10")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<EmoteLoopMode> EmoteLoopMode { get; private set; }

        private void Awake() =>
            EmoteLoopMode = Config.Bind("Emotes", "EmoteLoopMode", PeakGeneralImprovements.EmoteLoopMode.None, "How emotes loop.");
    }
}

namespace PeakGeneralImprovements.Patches
{
    internal static class CharacterAnimationsPatch
    {
        // Replays the emote to the room and to one player, so that a looping emote keeps going.
        private static bool ShouldKeepEmoting(PhotonView view, string emote, Player joiner)
        {
            view.RPC("RPCA_PlayRemove", RpcTarget.Others, emote);
            view.RPC("RPCA_PlayRemove", joiner, emote);
            return true;
        }
    }
}
