// Stand-in for the game's own classes that the plug-in calls, written for this project from its
// callers. The game itself is not rebuilt: these hold the state that the host sets, do the small
// rules the callers rely on, and record what they are told to show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Zorro.PhotonUtility;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterRefs refs = new();
    public CharacterData data;
    public bool isBot;

    public sealed class CharacterRefs
    {
        public CharacterAnimations animations;
        public CharacterCustomization customization;
        public PhotonView view;
        public Animator animator;
    }
}

public class CharacterData : MonoBehaviour
{
    public bool fullyConscious = true, isScoutmaster;
    public float fallSeconds;
}

public class CharacterAnimations : MonoBehaviour
{
    private const string PlayDead = "A_Scout_Emote_PlayDead";
#pragma warning disable CS0414 // read by the plug-in through reflection
    private bool emoting;
#pragma warning restore CS0414

    // The emote starts; playing dead makes the scout fall instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEmote(string emote)
    {
        if (emote == PlayDead) GetComponent<CharacterData>().fallSeconds = 1f;
        else emoting = true;
    }

    // Host side: the emote ends (the scout moves or gets up).
    public void EndEmote()
    {
        emoting = false;
        GetComponent<CharacterData>().fallSeconds = 0f;
    }

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayRemove(string emote, bool variant) => emoting = true;
}

public class CharacterCustomization : MonoBehaviour
{
    public static readonly int MainTex = Shader.PropertyToID("_MainTex");
    public CustomizationRefs refs;
    public bool ignorePlayerCosmetics;
    // The look this scout was last told to show.
    public CharacterCustomizationData Shown;

    private void OnPlayerDataChange(PersistentPlayerData data) => Shown = data.customizationData;
    internal void Show(PersistentPlayerData data) => OnPlayerDataChange(data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer[] PlayerRenderers, EyeRenderers, playerHats;
    public Renderer shorts, skirt, mouthRenderer, accessoryRenderer, sashRenderer, medalRenderer;
    public Material[] sashAscentMaterials;
    public GameObject thirdEye;
    public bool accessoryEnabled = true;
}

public sealed class CharacterCustomizationData
{
    public int currentEyes, currentMouth, currentAccessory, currentSkin, currentHat, currentOutfit, currentSash, currentMedal;

    // An index outside its list falls back to the first item.
    public void CorrectValues()
    {
        Customization c = Singleton<Customization>.Instance;
        int Fix(int index, Customization.Type type) => index >= 0 && index < c.GetList(type).Length ? index : 0;
        currentEyes = Fix(currentEyes, Customization.Type.eyes);
        currentMouth = Fix(currentMouth, Customization.Type.mouth);
        currentAccessory = Fix(currentAccessory, Customization.Type.accessory);
        currentSkin = Fix(currentSkin, Customization.Type.skin);
        currentHat = Fix(currentHat, Customization.Type.hat);
        currentOutfit = Fix(currentOutfit, Customization.Type.outfit);
        currentSash = Fix(currentSash, Customization.Type.sash);
        currentMedal = Fix(currentMedal, Customization.Type.medal);
    }

    public override string ToString() =>
        $"eyes {currentEyes}, mouth {currentMouth}, accessory {currentAccessory}, skin {currentSkin}, hat {currentHat}, " +
        $"outfit {currentOutfit}, sash {currentSash}, medal {currentMedal}";
}

public sealed class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}

public enum CustomCommandType { SyncPersistentPlayerData }

public sealed class SyncPersistentPlayerDataPackage : CustomCommandPackage<CustomCommandType>
{
    public int ActorNumber;
    public PersistentPlayerData Data;
    public override string ToString() => $"actor {ActorNumber}, look {Data.customizationData}";
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> players = new();

    public PersistentPlayerData GetPlayerData(Player player) =>
        players.TryGetValue(player.ActorNumber, out PersistentPlayerData data) ? data : null;

    // Stores the player's data, shows it on their scout and tells the others.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerData(Player player, PersistentPlayerData data)
    {
        players[player.ActorNumber] = data;
        foreach (Character c in Resources.FindObjectsOfTypeAll<Character>())
            if (c.refs.view && c.refs.view.Owner == player) c.refs.customization.Show(data);
        Send(player.ActorNumber, data, new() { Receivers = ReceiverGroup.Others });
    }

    // The host's snapshot of every player's data, for one joiner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncToPlayer(Player player)
    {
        foreach (KeyValuePair<int, PersistentPlayerData> entry in players)
            Send(entry.Key, entry.Value, new() { TargetActors = new[] { player.ActorNumber } });
    }

    private static void Send(int actor, PersistentPlayerData data, RaiseEventOptions options) =>
        CustomCommands<CustomCommandType>.SendPackage(new SyncPersistentPlayerDataPackage { ActorNumber = actor, Data = data }, options);
}

public static class GameHandler
{
    private static readonly List<object> services = new();
    public static T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();
    public static void RegisterService(object service) { services.RemoveAll(s => s.GetType() == service.GetType()); services.Add(service); }
}

public static class LoadingScreenHandler
{
    public static bool loading;
}

public static class LocalizedText
{
    public static readonly Dictionary<string, string> Table = new();
    public static string GetText(string id, bool printDebug) => Table.TryGetValue(id, out string text) ? text : "";
}

public class MenuWindow : MonoBehaviour
{
    public static readonly List<MenuWindow> AllActiveWindows = new();
    public bool isOpen { get; private set; }
    public virtual bool openOnStart => true;
    public virtual bool selectOnOpen => true;
    public virtual bool closeOnPause => true;
    public virtual bool closeOnUICancel => true;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
        AllActiveWindows.Add(this);
    }

    public void Close()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        gameObject.SetActive(false);
    }
}

public class PassportManager : MenuWindow
{
    public static PassportManager instance;
    public PlayerCustomizationDummy dummy;
    public Camera dummyCamera;
    public PassportButton[] buttons = Array.Empty<PassportButton>();
    private void Awake() => instance = this;
}

public class PassportButton : MonoBehaviour
{
    public GameObject border;
    public Material eyeMaterial;
}

public class PlayerCustomizationDummy : MonoBehaviour
{
    public Animator anim;
    public CustomizationRefs refs;
    public int costume, color;

    // Dresses the dummy in the player's stored look.
    public void UpdateDummy(Player player)
    {
        CharacterCustomizationData look = GameHandler.GetService<PersistentPlayerDataService>()?.GetPlayerData(player)?.customizationData;
        if (look == null) return;
        SetPlayerCostume(look.currentOutfit);
        SetPlayerColor(look.currentSkin);
        SetPlayerHat(look.currentHat);
    }

    public void SetPlayerCostume(int index) => costume = index;
    public void SetPlayerColor(int index) => color = index;

    public void SetPlayerHat(int index)
    {
        for (int i = 0; i < refs.playerHats.Length; i++) refs.playerHats[i].gameObject.SetActive(i == index);
    }
}

public enum SteamStatType { PeaksClimbed }

public class CustomizationOption : ScriptableObject
{
    public Texture texture;
    public Color color = Color.white;
    public bool testLocked, requiresSteamStat, overrideHat, drawUnderEye, isThirdEye;
    public bool IsLocked { get; set; }
    public SteamStatType requiredSteamStat;
    public int requiredSteamStatValue, overrideHatIndex;
}

public class Customization : Singleton<Customization>
{
    public enum Type { eyes, mouth, accessory, skin, hat, outfit, sash, medal }
    public CustomizationOption[] eyes, mouths, accessories, skins, hats, fits, sashes, medals;

    public CustomizationOption[] GetList(Type type) => type switch
    {
        Type.eyes => eyes, Type.mouth => mouths, Type.accessory => accessories, Type.skin => skins,
        Type.hat => hats, Type.outfit => fits, Type.sash => sashes, _ => medals
    };
}

// Steam is not reachable here: no stat can be read and no achievement is unlocked.
public class AchievementManager : Singleton<AchievementManager>
{
    public bool GetSteamStatInt(SteamStatType stat, out int value) { value = 0; return false; }
    public bool AllSixtyFourAchievementsUnlocked() => false;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu;
    public GameObject emoteWheel;
    public BackpackWheel backpackWheel;
    public bool windowBlockingInput, windowShowingCursor;
    private void Awake() => instance = this;

    public void UpdateWindowStatus()
    {
        windowBlockingInput = MenuWindow.AllActiveWindows.Any(w => w && w.blocksPlayerInput);
        windowShowingCursor = MenuWindow.AllActiveWindows.Any(w => w && w.showCursorWhileOpen);
    }
}

public class BackpackWheel : MonoBehaviour { }

public class EmoteWheel : MonoBehaviour
{
    public EmoteWheelData[] data;
    public TextMeshProUGUI selectedEmoteName;
}

public class EmoteWheelData : ScriptableObject
{
    public string anim, emoteName;
    public Sprite emoteSprite;
}

public class SFX_Instance : ScriptableObject { }

public class NicksButtonSFX : MonoBehaviour
{
    public SFX_Instance sfxClick;
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    // How many sounds were asked for; nothing is heard here.
    public int played;
    private void Awake() => instance = this;
    public void PlaySFX(SFX_Instance sfx, Vector3 position, Transform follow, object settings) => played++;
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Zorro.Core.CLI
{
    public static class DebugUIHandler
    {
        public static bool IsOpen;
    }
}

namespace Zorro.UI.Modal
{
    public static class Modal
    {
        public static bool IsOpen;
    }
}
