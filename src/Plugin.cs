/*
 * Changes the local scout's appearance while an emote is held and puts it back when the emote
 * ends. Plugin binds the settings, builds the preset store, the editor and Presence, and installs
 * Harmony patches. The PlayEmote postfix calls Emote, which picks a preset and hands it to
 * Presence.Begin; Tick and several other patches call Restore when the emote stops or something
 * interrupts it. Presence holds the captured passport look, the look drawn locally and the look
 * sent over Photon, and clears them only once both have been undone. When a matching PGI assembly
 * is loaded, PgiReplay records each local emote's variant flag and rewrites PGI's replay calls so
 * the flag is sent with them.
 */
namespace EmotePersonalityOverhaul;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.PhotonUtility;

/// <summary>
///     PGI 1.0.10 transmission: PEAK 3.1.0 requires its captured emote
///     variant, and divergent wire layouts are ignored before either mod may decode.
/// </summary>
internal static class PgiReplay
{
    /// <summary>
    /// Name of the animation RPC that gets the Observe postfix and that WithVariant matches on
    /// replays.
    /// </summary>
    private const string RpcName = "RPCA_PlayRemove";
    // The supported PGI 1.0.10 assembly.
    private static readonly System.Guid InspectedPgi =
        new("9e2d1031-5d22-4d38-b588-61ed8477a81e");
    /// <summary>
    /// The two PhotonView.RPC overloads, one sending to an RpcTarget group and one to a single
    /// Player, whose call sites AdaptCalls counts and redirects.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ToGroup = Rpc(typeof(RpcTarget));
    private static readonly System.Reflection.MethodInfo ToActor = Rpc(typeof(Player));
    /// <summary>
    /// Last emote played on the owned local scout, recorded by Observe; WithVariant adds the
    /// variant only when a replay names this same view and emote.
    /// </summary>
    private static PhotonView? lastView;
    private static string? lastEmote;
    private static bool lastVariant;

    /// <summary>
    /// Looks up PhotonView.RPC(string, target, object[]) for the given target type, or yields null
    /// if no such overload exists.
    /// </summary>
    private static System.Reflection.MethodInfo? Rpc(System.Type target) =>
        AccessTools.Method(typeof(PhotonView), "RPC",
            [typeof(string), target, typeof(object[])], null);

    /// <summary>
    /// Returns false and patches nothing unless the module id, the [PunRPC] attribute, the RPC
    /// signature and PGI's ShouldKeepEmoting method all match. Only then does it add the Observe
    /// postfix and the AdaptCalls transpiler, and exceptions from either patch reach Awake.
    /// </summary>
    internal static bool Install(Harmony harmony, System.Reflection.Assembly pgi)
    {
        // The module version id identifies one exact compiled assembly, so any other PGI build is
        // rejected here.
        if (pgi.ManifestModule.ModuleVersionId != InspectedPgi)
            return false;
        System.Reflection.MethodInfo? rpc = AccessTools.Method(typeof(CharacterAnimations), RpcName);
        if (rpc is null || !rpc.IsDefined(typeof(PunRPC), false)) return false;
        // Observe binds __0 and __1 by position, so the RPC must start with a string and a bool,
        // with an optional trailing PhotonMessageInfo.
        System.Type[] signature = [.. rpc.GetParameters().Select(p => p.ParameterType)];
        if (!signature.SequenceEqual([typeof(string), typeof(bool)]) &&
            !signature.SequenceEqual([typeof(string), typeof(bool), typeof(PhotonMessageInfo)]))
            return false;

        // Token checks bind the target to this PGI build.
        if (pgi.GetType("PeakGeneralImprovements.Patches.CharacterAnimationsPatch")
                ?.GetMethod("ShouldKeepEmoting",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic) is null)
            return false;
        System.Reflection.MethodInfo? hook = typeof(PgiReplay)
            .GetMethod(nameof(Observe),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // The postfix runs on every call of the RPC, remote scouts included, so Observe filters
        // for the local scout itself.
        harmony.Patch(rpc, postfix: new HarmonyMethod(hook));
        System.Reflection.MethodInfo? adapter = typeof(PgiReplay)
            .GetMethod(nameof(AdaptCalls),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        System.Reflection.MethodInfo shouldKeep =
            pgi.GetType("PeakGeneralImprovements.Patches.CharacterAnimationsPatch")!
            .GetMethod("ShouldKeepEmoting", System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic)!;
        harmony.Patch(shouldKeep, transpiler: new HarmonyMethod(adapter));
        return true;
    }

    /// <summary>
    /// __0 and __1 are the RPC's emote name and variant flag; calls on any animations object other
    /// than the owned local scout's leave the record unchanged.
    /// </summary>
    private static void Observe(CharacterAnimations __instance, string __0, bool __1)
    {
        Character? c = Character.localCharacter;
        if (!Presence.Owned(c) || c!.refs.animations != __instance) return;
        lastView = c.refs.view;
        lastEmote = __0; lastVariant = __1;
    }

    internal static System.Collections.Generic.IEnumerable<CodeInstruction>
        AdaptCalls(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // The body is listed so the overloads can be counted before anything is rewritten, and the
        // same list is returned.
        var code = instructions.ToList();
        // Requires exactly one call to each overload; any other count throws instead of rewriting
        // an unexpected method body.
        if (code.Count(i => i.Calls(ToGroup)) != 1 ||
            code.Count(i => i.Calls(ToActor)) != 1)
            throw new System.InvalidOperationException("PGI replay call sites changed.");
        foreach (CodeInstruction instruction in code)
        {
            string? target = instruction.Calls(ToGroup) ? nameof(ForwardGroup) :
                instruction.Calls(ToActor) ? nameof(ForwardActor) : null;
            if (target is null) continue;
            // The stack already holds view, name, target and args in that order, which matches the
            // static forwarders' parameters, so only the opcode and the operand change.
            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(PgiReplay), target);
        }
        return code;
    }

    /// <summary>
    /// Returns args unchanged unless every check passes. Example: Observe recorded
    /// "A_Scout_Emote_PlayDead" with true on the local view, and PGI then replays
    /// ["A_Scout_Emote_PlayDead"] on that view; the result is ["A_Scout_Emote_PlayDead", true].
    /// </summary>
    private static object[] WithVariant(PhotonView view, string name, object[] args)
    {
        // The list pattern matches only when args holds exactly one element and that element is a
        // string; AdaptPgi is read on each call, so a settings change applies without re-patching.
        if (!Plugin.AdaptPgi || name != RpcName || args is not [string emote] ||
            emote != lastEmote || view != lastView ||
            !Presence.Owned(Character.localCharacter) ||
            view != Character.localCharacter!.refs.view)
            return args;
        return [emote, lastVariant];
    }

    /// <summary>
    /// Both forwarders keep PGI's original target and change only the argument array.
    /// </summary>
    private static void ForwardGroup(PhotonView view, string name, RpcTarget target, object[] args)
        => view.RPC(name, target, WithVariant(view, name, args));
    private static void ForwardActor(PhotonView view, string name, Player target, object[] args)
        => view.RPC(name, target, WithVariant(view, name, args));
}

/// <summary>
/// Soft dependency makes BepInEx load PGI first when it is installed; the incompatibility attribute
/// keeps the previous plugin id from running alongside this one.
/// </summary>
[BepInPlugin(Id, "Emote Personality Overhaul", "0.2.2")]
[BepInDependency(PgiId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility(LegacySettings.PreviousId)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "IxriVik.EmotePersonalityOverhaul";
    private const string PgiId = "ShaosilGaming.PeakGeneralImprovements";
    private ConfigEntry<bool> master = null!;
    private ConfigEntry<bool> sync = null!;
    private ConfigEntry<bool> integration = null!;
    private ConfigEntry<bool> debug = null!;
    private ConfigEntry<Key> menuKey = null!;
    private ConfigEntry<Key> resetKey = null!;
    private ConfigEntry<LocalLoopPolicy> loopPolicy = null!;
    private bool hasPgi;
    /// <summary>
    /// PGI's loop-mode setting, read by reflection; Emote compares its boxed value as a string.
    /// </summary>
    private ConfigEntryBase? loopMode;
    private Presets presets = null!;
    private Editor editor = null!;
    private EditorControls editorControls = null!;
    private Presence presence = null!;
    private Harmony harmony = null!;
    /// <summary>
    /// Set in Awake before patching and cleared in Shutdown; the static patch classes and AdaptPgi
    /// reach the plugin only through this field.
    /// </summary>
    private static Plugin? instance;

    /// <summary>
    /// Checked on every replay, so turning off Enabled or the compatibility option stops the
    /// adaptation at once.
    /// </summary>
    internal static bool AdaptPgi => instance is { } p && p && p.isActiveAndEnabled &&
        p.master.Value && p.integration.Value;

    private void Awake()
    {
        try
        {
            // Legacy files are imported before any Bind call, and Reload makes Config pick up the
            // imported file it had already loaded.
            string baseName = Path.Combine(Paths.ConfigPath, LegacySettings.PreviousId);
            if (LegacySettings.Import(baseName + ".cfg", Config.ConfigFilePath))
            {
                Config.Reload();
                Logger.LogInfo("Imported settings and bindings from Emote Presence.");
            }

            string presetPath = Path.Combine(Paths.ConfigPath, Id + ".presets.cfg");
            if (LegacySettings.Import(baseName + ".presets.cfg", presetPath))
                Logger.LogInfo("Imported existing emote presets.");
            master = Config.Bind("General", "Enabled", true, "Enable emote appearance overrides.");
            sync = Config.Bind("General", "MultiplayerSync", true,
                "Publish appearances and restores using PEAK's cosmetic packet.");
            integration = Config.Bind("Compatibility", "PeakGeneralImprovements", true,
                "Honor local-only looping policy and adapt the 1.0.10 replay arguments for PEAK 3.1.0.");
            loopPolicy = Config.Bind("Compatibility", "LocalLoops", LocalLoopPolicy.LocalAppearance,
                "In PGI local-only mode, keep overrides on this scout or skip the preset.");
            debug = Config.Bind("Diagnostics", "DebugLogging", false,
                "Log emote appearance transitions and queued sends.");
            menuKey = Config.Bind("Controls", "MenuKey", Key.F9,
                "Toggle keyboard preset editor. None disables.");
            resetKey = Config.Bind("Controls", "EmergencyRestoreKey", Key.F10,
                "Restore appearance until the next deliberate emote.");
            // The presets file is imported above before Presets reads it.
            presets = new Presets(presetPath);
            editorControls = new(Config);
            editor = new Editor(presets, editorControls, Logger, transform);
            presence = new Presence(Logger, Trace);

            // PGI is optional; when absent, hasPgi stays false and Emote never treats emotes as
            // local loops.
            if (Chainloader.PluginInfos.TryGetValue(PgiId, out PluginInfo? pgi))
            {
                hasPgi = true;
                // Reads PGI's public static EmoteLoopMode property; a missing property or a value
                // of another type leaves loopMode null.
                loopMode = pgi.Instance?.GetType()
                    .GetProperty("EmoteLoopMode",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public)?.GetValue(null)
                    as ConfigEntryBase;
                if (loopMode is null) Logger.LogWarning("Unknown PGI loop mode. Using local-loop policy.");
            }
            // Assigned before PatchAll so any patch that fires immediately finds the plugin.
            instance = this;
            harmony = new(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // pgi is non-null here because hasPgi is set only inside the TryGetValue branch.
            if (hasPgi && pgi!.Instance)
            {
                try
                {
                    // Failure to bind is logged and the rest of the plugin keeps working.
                    bool bound = PgiReplay.Install(harmony, pgi.Instance!.GetType().Assembly);
                    Logger.LogInfo(bound ? "Bound PGI 1.0.10 replay adapter." :
                        "PGI replay adapter does not match these assemblies.");
                }
                catch (System.Exception error)
                {
                    Logger.LogWarning("Optional PGI replay adapter unavailable: " + error.Message);
                }
            }
            SceneManager.activeSceneChanged += SceneChanged;
            Logger.LogInfo($"Ready. PEAK {Application.version}, assembly {typeof(Character).Module.ModuleVersionId}, menu {menuKey.Value}, restore {resetKey.Value}, PGI {loopMode?.BoxedValue?.ToString() ?? (hasPgi ? "unknown" : "absent")}.");
        }
        catch (System.Exception error)
        {
            // Any failure during setup undoes what was installed and disables the component, so
            // Update and LateUpdate stop running.
            Logger.LogError($"Initialization failed: {error}");
            Shutdown();
            enabled = false;
        }
    }

    /// <summary>
    /// Trace messages are dropped unless DebugLogging is on.
    /// </summary>
    private void Trace(string message) { if (debug.Value) Logger.LogInfo(message); }
    /// <summary>
    /// A scene switch closes the editor and puts the passport look back.
    /// </summary>
    private void SceneChanged(Scene oldScene, Scene newScene)
    { editor.Close(); presence.Restore("scene change"); }

    [HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.PlayEmote),
        [typeof(string)])]
    private static class StartEmote
    {
        /// <summary>
        /// __0 is the emote id; exceptions are reported through Fault so they never reach the
        /// game's own PlayEmote caller.
        /// </summary>
        private static void Postfix(CharacterAnimations __instance, string __0)
        {
            Plugin? p = instance;
            if (!p || !p!.isActiveAndEnabled) return;
            // Never propagate into native UI behaviour that depends on this.
            try { p.Emote(__instance, __0); }
            catch (System.Exception error) { p.Fault(error); }
        }
    }

    [HarmonyPatch(typeof(CharacterCustomization), "Update")]
    private static class StatusChange
    {
        /// <summary>
        /// Runs before each customization Update, so an incapacitated scout gets its passport look
        /// back before the game refreshes its status visuals.
        /// </summary>
        private static void Prefix(CharacterCustomization __instance)
            => instance?.presence.BeforeStatusUpdate(__instance);
    }

    [HarmonyPatch(typeof(MenuWindow), nameof(MenuWindow.Open))]
    private static class PassportOpen
    {
        private static void Prefix(MenuWindow __instance)
        { if (__instance is PassportManager) instance?.presence.Restore("passport opened"); }
    }

    [HarmonyPatch(typeof(PersistentPlayerDataService), nameof(PersistentPlayerDataService.SetPlayerData))]
    private static class NativeEdit
    {
        /// <summary>
        /// Lets Presence drop its state when the game itself writes passport data for a player.
        /// </summary>
        private static void Prefix(Player __0) => instance?.presence.PassportWrite(__0);
    }

    [HarmonyPatch(typeof(PersistentPlayerDataService), "SyncToPlayer")]
    private static class LateJoin
    {
        /// <summary>
        /// After the host syncs player data to a player, Presence resends the currently published
        /// look to that player only.
        /// </summary>
        private static void Postfix(Player __0)
        {
            Plugin? plugin = instance;
            if (plugin == null || !plugin.isActiveAndEnabled) return;

            try
            {
                plugin.presence.AfterHostSnapshot(__0);
            }
            catch (System.Exception error)
            {
                plugin.Logger.LogWarning("Late join appearance: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Ignores emotes on anything but the owned local scout and blank ids; then either restores or
    /// starts a preset.
    /// </summary>
    private void Emote(CharacterAnimations anim, string id)
    {
        Character? c = Character.localCharacter;
        if (!Presence.Owned(c) || c!.refs.animations != anim || string.IsNullOrWhiteSpace(id))
            return;
        // While the plugin is off, the editor is open, a load is running or the passport is open,
        // the emote shows the passport look.
        if (!master.Value || editor.Open || LoadingScreenHandler.loading ||
            (PassportManager.instance && PassportManager.instance.isOpen))
        { presence.Restore("editor or disabled"); return; }

        // True when PGI is present, integration is on and its loop mode is neither "None" nor
        // "NetworkedLooping". A null loopMode gives a null string, which also counts as looping,
        // matching the warning logged in Awake.
        bool looping = hasPgi && integration.Value &&
            (loopMode?.BoxedValue?.ToString() is not ("None" or "NetworkedLooping"));
        if (looping && loopPolicy.Value == LocalLoopPolicy.SkipPreset)
        { presence.Restore("local loop skipped"); return; }
        // Local loops never publish, so other players keep seeing the passport look.
        presence.Begin(c, id, presets.Get(id), sync.Value && !looping);
    }

    /// <summary>
    /// Key.None and a missing keyboard both count as not pressed.
    /// </summary>
    private static bool Pressed(Keyboard? k, Key key)
        => k is not null && key != Key.None && k[key].wasPressedThisFrame;

    private void Update()
    {
        // Guards against a second plugin object running after instance moved or was cleared.
        if (instance != this) return;
        try
        {
            Keyboard? keyboard = Keyboard.current;
            // Checked before the Enabled and ownership tests so the restore key works even when
            // overrides are off.
            if (Pressed(keyboard, resetKey.Value)) { presence.Restore("emergency key"); editor.Close(); return; }
            if (!master.Value || LoadingScreenHandler.loading ||
                !Presence.Owned(Character.localCharacter))
            { if (editor.Open) editor.Close(); return; }
            // Toggle is polled every frame, before the keyboard check, so a pad toggle counts in
            // the same frame.
            bool fromPad = editorControls.Toggle();
            if (Pressed(keyboard, menuKey.Value) || fromPad)
            {
                // Opening the editor first restores the appearance, so previews start from the
                // passport look.
                if (editor.Open) editor.RequestClose();
                else { presence.Restore("preset editor"); editor.Show(fromPad); }
            }
            else if (editor.Open) editor.Input();
        }
        catch (System.Exception error) { editor.Close(); Fault(error); }
    }

    private void LateUpdate()
    {
        if (instance != this) return;
        // Runs every frame after Update so Tick sees the animation state that this frame has
        // already set.
        try { presence.Tick(master.Value, sync.Value); }
        catch (System.Exception error) { Fault(error); }
    }

    /// <summary>
    /// Any appearance failure falls back to the passport look.
    /// </summary>
    private void Fault(System.Exception ex)
    {
        Logger.LogWarning("Appearance operation failed: " + ex);
        presence?.Restore("exception");
    }

    /// <summary>
    /// Null checks cover a component disabled before Awake finished creating these objects.
    /// </summary>
    private void OnDisable() { editor?.Close(); presence?.Restore("disabled"); }
    private void OnDestroy() { Shutdown(); }
    /// <summary>
    /// Restores the look while the patches are still installed, then drops instance and removes
    /// every patch this Harmony id applied.
    /// </summary>
    private void Shutdown()
    {
        editor?.Dispose();
        SceneManager.activeSceneChanged -= SceneChanged;
        presence?.Restore("unload");
        if (instance == this) instance = null;
        harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Puts a copy of a scout face material on each target renderer whose main texture matches, and
/// returns a summary of what each layer ended up using.
/// </summary>
internal static class PortraitFaceMaterials
{
    /// <summary>
    /// Each copied material is added to owned, so the caller holds every material created here.
    /// </summary>
    internal static string Apply(CustomizationRefs face, CustomizationRefs? live,
        System.Collections.Generic.HashSet<UnityEngine.Material> owned)
    {
        System.Collections.Generic.List<string> details = [];
        // Keeps a renderer that appears in more than one slot from being processed twice.
        System.Collections.Generic.HashSet<UnityEngine.Renderer> visited = [];
        UnityEngine.MaterialPropertyBlock block = new();
        void ApplyLayer(UnityEngine.Renderer? target, UnityEngine.Renderer? source,
            string label)
        {
            if (!target || !visited.Add(target!)) return;
            UnityEngine.Material[] row = target!.sharedMaterials;
            // Renderers without a first material are skipped and leave no summary entry.
            if (row.Length is 0 || !row[0]) return;
            UnityEngine.Material local = row[0];
            UnityEngine.Texture? texture = local.HasProperty("_MainTex")
                ? local.GetTexture("_MainTex") : null;
            UnityEngine.Material? scout = source ? source!.sharedMaterial : null;
            // A copy is made only when both textures exist and are the same and the scout shader
            // is supported on this device.
            bool same = texture && scout && scout!.shader &&
                scout.shader!.isSupported && scout.HasProperty("_MainTex") &&
                scout.GetTexture("_MainTex") == texture;
            if (same)
            {
                // Preserve Unity's queue, culling, Z, color-mask and material-property settings.
                row[0] = new(scout!);
                // sharedMaterials returns a copy of the array, so the edited row has to be
                // assigned back.
                owned.Add(row[0]); target.sharedMaterials = row;
                // Copies both the renderer-wide and the index-0 property blocks; an empty block is
                // passed as null, which clears the target's block.
                source!.GetPropertyBlock(block);
                target.SetPropertyBlock(block.isEmpty ? null : block);
                source.GetPropertyBlock(block, 0);
                target.SetPropertyBlock(block.isEmpty ? null : block, 0);
            }
            UnityEngine.Material current = row[0];
            // Adds an entry such as "eye=scout/<shader>/<texture>", or "passport" when no copy was
            // made.
            details.Add(label + "=" + (same ? "scout" : "passport") + "/" +
                current.shader.name + "/" + (texture ? texture!.name : "no map"));
        }
        UnityEngine.Renderer?[] eyes = face.EyeRenderers;
        // Live eyes are paired by index; a target eye beyond the live array's length gets a null
        // source and keeps its passport material.
        for (int i = 0; eyes is not null && i < eyes.Length; i++)
            ApplyLayer(eyes[i], live && live!.EyeRenderers is { } source &&
                i < source.Length ? source[i] : null, "eye");
        ApplyLayer(face.mouthRenderer, live ? live!.mouthRenderer : null, "mouth");
        ApplyLayer(face.accessoryRenderer, live ? live!.accessoryRenderer : null, "accessory");
        return string.Join(", ", details) + ".";
    }
}

/// <summary>
/// Tracks one held emote's appearance change and undoes both the local render and the network
/// publish.
/// </summary>
internal sealed class Presence
{
    internal const string PlayDead = "A_Scout_Emote_PlayDead";
    /// <summary>
    /// Calls the private OnPlayerDataChange directly, redrawing the scout from given data without
    /// changing the stored passport data.
    /// </summary>
    private readonly System.Action<CharacterCustomization, PersistentPlayerData> render;
    private readonly AccessTools.FieldRef<CharacterAnimations, bool> emoting;
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly System.Action<string> trace;
    private Character? owner;
    private Player? actor;
    private Room? room;
    /// <summary>
    /// original is the passport look captured at the start, shown the look drawn locally and
    /// published the look last sent to others; null means nothing needs undoing.
    /// </summary>
    private CharacterCustomizationData? original;
    private CharacterCustomizationData? shown;
    private CharacterCustomizationData? published;
    private string? animation;
    /// <summary>
    /// restoring stays true while an undo is incomplete; Tick retries once unscaled time reaches
    /// retryAt.
    /// </summary>
    private bool restoring;
    private float retryAt;

    internal Presence(BepInEx.Logging.ManualLogSource log, System.Action<string> trace)
    {
        this.log = log;
        this.trace = trace;
        System.Reflection.MethodInfo update = AccessTools.Method(
            typeof(CharacterCustomization), "OnPlayerDataChange",
            [typeof(PersistentPlayerData)]);
        render = (System.Action<CharacterCustomization, PersistentPlayerData>)
            System.Delegate.CreateDelegate(typeof(System.Action<CharacterCustomization,
            PersistentPlayerData>), update);
        emoting = AccessTools.FieldRefAccess<CharacterAnimations, bool>("emoting");
    }

    /// <summary>
    /// True only for a non-bot local character whose refs exist and whose PhotonView is owned by
    /// this client and has a positive id.
    /// </summary>
    internal static bool Owned(Character? c) => c && c == Character.localCharacter &&
        !c!.isBot && c.refs != null &&
        c.refs!.animations && c.refs!.customization &&
        c.refs!.view && c.refs!.view!.IsMine && PhotonNetwork.LocalPlayer != null &&
        c.refs!.view!.Owner == PhotonNetwork.LocalPlayer && c.refs!.view!.ViewID > 0;

    /// <summary>
    /// room and actor are captured in Begin; a different room or local player makes the stored
    /// state stale.
    /// </summary>
    private bool SameSession => room == PhotonNetwork.CurrentRoom &&
        actor == PhotonNetwork.LocalPlayer;
    private bool CanSend => SameSession && room != null && PhotonNetwork.InRoom &&
        !PhotonNetwork.OfflineMode;

    /// <summary>
    /// Sends to the other players, or only to the player given in to; the package carries the
    /// captured actor's number and a copy of the look.
    /// </summary>
    private bool Send(CharacterCustomizationData look, Player? to = null)
    {
        SyncPersistentPlayerDataPackage package = new()
        {
            ActorNumber = actor!.ActorNumber,
            Data = new PersistentPlayerData { customizationData = Category.Copy(look) }
        };
        RaiseEventOptions options = new() { Receivers = ReceiverGroup.Others };
        if (to is not null) options.TargetActors = [to.ActorNumber];
        // Bool return means connected client accepted the event, not that every
        // remote client has processed it.
        return CustomCommands<CustomCommandType>.SendPackage(package, options);
    }

    internal void Begin(Character c, string id, Preset preset, bool sync)
    {
        if (original is not null)
        {
            // State left from another scout or session is undone first; if that undo is still
            // pending, this emote is skipped and Tick keeps retrying.
            if (restoring || owner != c || !SameSession)
            {
                Restore("previous session");
                if (original is not null) return;
            }
        }
        if (!Owned(c) || !c.data || !c.data!.fullyConscious ||
            !preset.Enabled.Value || c.refs!.customization!.ignorePlayerCosmetics ||
            c.data!.isScoutmaster)
        { Restore("unassigned or unavailable"); return; }
        // PlayDead counts as started while the scout is falling; other emotes need the emoting
        // flag and no fall time.
        bool started = id == PlayDead ? c.data!.fallSeconds > 0f :
            emoting(c.refs!.animations!) && c.data!.fallSeconds <= 0f;
        if (!started) { Restore("emote did not start"); return; }

        // Capture before preview, never from the tick, so every held emote
        // derives from the passport base instead of a local preview.
        CharacterCustomizationData? captured = original ??
            GameHandler.GetService<PersistentPlayerDataService>()?
                .GetPlayerData(PhotonNetwork.LocalPlayer)?.customizationData;
        // With no captured look and no stored player data there is nothing to change.
        if (captured is null) return;
        CharacterCustomizationData look = preset.Apply(captured);
        // A preset that leaves the look unchanged is treated as "Keep Original".
        if (Category.Same(look, captured)) { Restore("Keep Original"); return; }
        // Only the first emote of a held sequence records the original, owner and session; later
        // emotes reuse them.
        if (original is null)
        {
            original = Category.Copy(captured);
            owner = c;
            room = PhotonNetwork.CurrentRoom;
            actor = PhotonNetwork.LocalPlayer;
        }
        animation = id;
        // Redraws only when the look differs from what is already shown.
        if (!Category.Same(shown, look))
        {
            shown = look;
            render(c.refs!.customization!,
                new PersistentPlayerData { customizationData = Category.Copy(look) });
        }
        // Publishes only when the look differs from the last publish; a declined send throws, so
        // the plugin's handler calls Fault and Restore.
        if (sync && CanSend && !Category.Same(published, look))
        {
            published = Category.Copy(look);
            if (!Send(look)) throw new System.InvalidOperationException(
                "Photon declined the appearance update.");
            trace("Queued appearance for " + id);
        }
        else if (!sync && published is not null && CanSend)
        {
            // Switching from a synced emote to a local one sends the original back so others stop
            // seeing the old preset.
            if (!Send(original!)) throw new System.InvalidOperationException(
                "Photon declined the transition to local preview.");
            published = null;
        }
        trace("Showing " + id);
    }

    internal void Tick(bool enabled, bool sync)
    {
        // Nothing held means nothing to check.
        if (original is null) return;
        if (restoring)
        {
            if (UnityEngine.Time.unscaledTime >= retryAt) Restore("retry");
            return;
        }
        // Sync being turned off while a look is still published also counts as an interruption.
        if (!enabled || !SameSession || !Owned(owner) || !owner!.data ||
            !owner.data!.fullyConscious || LoadingScreenHandler.loading ||
            (PassportManager.instance && PassportManager.instance!.isOpen) ||
            (!sync && published is not null))
        { Restore("interrupted"); return; }

        // Same start rule as Begin, plus the animations component must still be active.
        bool keepGoing = animation == PlayDead ? owner.data!.fallSeconds > 0f :
            owner.refs!.animations!.isActiveAndEnabled &&
            emoting(owner.refs!.animations!) && owner.data!.fallSeconds <= 0f;
        if (!keepGoing) Restore("emote ended");
    }

    internal void BeforeStatusUpdate(CharacterCustomization customization)
    {
        // Only the tracked owner's customization triggers this.
        if (original is not null && !restoring && owner &&
            owner!.refs!.customization == customization && owner.data &&
            !owner.data!.fullyConscious) Restore("scout incapacitated");
    }

    internal void AfterHostSnapshot(Player entrant)
    {
        // Only the master client resends, only to an active player other than itself, and only
        // while a look is published and not being undone.
        if (!restoring && published is not null && CanSend && Owned(owner) &&
            PhotonNetwork.IsMasterClient && entrant is not null && entrant != actor &&
            !entrant!.IsInactive)
        {
            if (!Send(published!, entrant)) log.LogWarning(
                "Photon declined the late join appearance update.");
            else trace("Queued appearance for a late joiner");
        }
    }

    /// <summary>
    /// Undoes the network side first, then the local side, clearing each only on success. If either
    /// remains, it stays restoring, retries after one second from Tick, and logs only on the first
    /// attempt. Example: a send declined at time 10 sets retryAt to 11.
    /// </summary>
    internal void Restore(string reason)
    {
        if (original is null) return;
        restoring = true;
        if (published is not null)
        {
            try
            {
                // Outside the session or room there is nobody to tell, so the published look is
                // simply dropped.
                if (!CanSend || Send(original))
                {
                    if (CanSend) trace("Queued restore");
                    published = null;
                }
                else if (reason != "retry")
                    log.LogWarning("Photon declined restore. Retrying while in this room.");
            }
            catch (System.Exception ex)
            { if (reason != "retry") log.LogWarning("Network restore: " + ex.Message); }
        }
        if (shown is not null)
        {
            try
            {
                // A scout no longer owned in this session is not redrawn, but shown is still
                // cleared.
                if (SameSession && Owned(owner))
                    render(owner!.refs!.customization!,
                        new PersistentPlayerData { customizationData = Category.Copy(original) });
                shown = null;
            }
            catch (System.Exception ex)
            { if (reason != "retry") log.LogWarning("Local restore: " + ex.Message); }
        }
        if (shown is not null || published is not null)
        {
            retryAt = UnityEngine.Time.unscaledTime + 1f;
            return;
        }
        trace("Restored after " + reason);
        // Reached only when both sides are undone.
        Clear();
    }

    private void Clear()
    {
        // Resets every tracked value, ending the restoring state.
        original = null; published = null; shown = null;
        owner = null; actor = null; room = null; animation = null; restoring = false;
    }

    // A native passport action owns persistence.
    internal void PassportWrite(Player edited)
    {
        // Only an edit to this client's own player in the same session counts; Clear drops the
        // state without sending the original, so the passport edit stands.
        if (original is null || !SameSession || actor != edited) return;
        Clear();
        trace("Yielded to a native passport change");
    }
}
