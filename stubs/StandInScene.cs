// The host's part, shared by the example and the tests: lays out a small stand-in game scene,
// loads plug-ins as BepInEx's chainloader does, runs frames and plays input. Not part of the game.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.PhotonUtility;

namespace StandIns
{
    public sealed class StandInScene
    {
        public const string PlayDead = "A_Scout_Emote_PlayDead";
        // Twelve emotes over two wheels, more than one page of nine; the last has no clip on the controller.
        public static readonly string[] Emotes =
        {
            "A_Scout_Emote_Wave", "A_Scout_Emote_Salute", "A_Scout_Emote_Dance", "A_Scout_Emote_Shrug",
            "A_Scout_Emote_Flex", "A_Scout_Emote_Think", "A_Scout_Emote_Cheer", PlayDead,
            "A_Scout_Emote_Bow", "A_Scout_Emote_Clap", "A_Scout_Emote_Point", "A_Scout_Emote_Ghost"
        };

        public Character Scout;
        public PassportManager Passport;
        public PersistentPlayerDataService Players;
        public Keyboard Keyboard;
        public Mouse Mouse;
        public Gamepad Pad;

        public static StandInScene Build()
        {
            Reset();
            var scene = new StandInScene();
            var material = new Material(new Shader { name = "Scout/Body" }) { name = "Scout" };
            material.SetTexture("_MainTex", new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Scout map" });
            var controller = new RuntimeAnimatorController
            {
                animationClips = Emotes.Take(Emotes.Length - 1).Select((id, i) => new AnimationClip { name = id, length = 1.5f + i * 0.25f }).ToArray(),
                parameters = new[]
                {
                    new AnimatorControllerParameter { name = "Emote", type = AnimatorControllerParameterType.Bool },
                    new AnimatorControllerParameter { name = "Point X", type = AnimatorControllerParameterType.Float }
                }
            };
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            BuildCustomization();
            new GameObject("Achievements").AddComponent<AchievementManager>();
            new GameObject("SFX").AddComponent<SFX_Player>();
            BuildGui();

            var local = new Player(1);
            scene.Players = new PersistentPlayerDataService();
            GameHandler.RegisterService(scene.Players);
            scene.Players.SetPlayerData(local, new PersistentPlayerData
            {
                customizationData = new CharacterCustomizationData { currentEyes = 1, currentMouth = 1, currentSkin = 2, currentHat = 1, currentOutfit = 1 }
            });
            PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = local;
            PhotonNetwork.CurrentRoom = new Room("Expedition");

            var scout = new GameObject("Scout");
            PhotonView view = scout.AddComponent<PhotonView>();
            view.Owner = local;
            view.ViewID = 1001;
            Character character = scene.Scout = scout.AddComponent<Character>();
            character.data = scout.AddComponent<CharacterData>();
            character.refs.view = view;
            character.refs.animations = scout.AddComponent<CharacterAnimations>();
            character.refs.customization = scout.AddComponent<CharacterCustomization>();
            character.refs.customization.refs = Rig(scout.transform, material, controller, out character.refs.animator);
            Character.localCharacter = character;

            // The game's passport: a window, its dummy rig apart from it, and the camera on the dummy.
            var passport = new GameObject("Passport");
            scene.Passport = passport.AddComponent<PassportManager>();
            var dummy = new GameObject("Passport dummy");
            dummy.transform.position = new Vector3(0, -50, 0);
            scene.Passport.dummy = dummy.AddComponent<PlayerCustomizationDummy>();
            scene.Passport.dummy.refs = Rig(dummy.transform, material, controller, out scene.Passport.dummy.anim);
            var camera = new GameObject("Passport camera");
            camera.transform.SetPositionAndRotation(new Vector3(0, -49, 3), Quaternion.LookRotation(Vector3.back));
            scene.Passport.dummyCamera = camera.AddComponent<Camera>();
            var button = new GameObject("Passport button", typeof(RectTransform));
            button.transform.SetParent(passport.transform, false);
            scene.Passport.buttons = new[] { button.AddComponent<PassportButton>() };
            scene.Passport.buttons[0].border = new GameObject("Border");
            scene.Passport.buttons[0].eyeMaterial = new Material(material) { name = "Eye UI" };
            button.AddComponent<NicksButtonSFX>().sfxClick = new SFX_Instance { name = "Click" };
            passport.SetActive(false);

            scene.Keyboard = InputSystem.AddDevice<Keyboard>();
            scene.Mouse = InputSystem.AddDevice<Mouse>();
            scene.Pad = InputSystem.AddDevice<Gamepad>();
            return scene;
        }

        // Clears what a previous scene left in the engine's and the game's static state.
        private static void Reset()
        {
            foreach (GameObject g in UnityEngine.Object.FindAll<GameObject>()) UnityEngine.Object.Destroy(g);
            MenuWindow.AllActiveWindows.Clear();
            Chainloader.PluginInfos.Clear();
            Time.unscaledTime = 0;
            LocalizedText.Table.Clear();
            CustomCommands<CustomCommandType>.Sent.Clear();
            PhotonView.Sent.Clear();
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.IsConnected = true;
            PhotonNetwork.OfflineMode = LoadingScreenHandler.loading = GUIManager.InPauseMenu = false;
            Zorro.UI.Modal.Modal.IsOpen = Zorro.Core.CLI.DebugUIHandler.IsOpen = false;
        }

        private static void BuildCustomization()
        {
            var customization = new GameObject("Customization").AddComponent<Customization>();
            CustomizationOption[] List(string slot, params string[] names) => names.Select(n => new CustomizationOption
            {
                name = slot + "_" + n,
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = slot + " " + n },
                color = new Color(0.2f * n.Length % 1, 0.5f, 0.7f)
            }).ToArray();
            customization.eyes = List("Eyes", "Round", "Sleepy", "Wide", "Star");
            customization.mouths = List("Mouth", "Smile", "Grin", "Flat", "Open");
            customization.accessories = List("Accessory", "None", "Freckles", "Blush", "Third_Eye");
            customization.accessories[3].isThirdEye = true;
            customization.skins = List("Skin", "Sand", "Moss", "Clay", "Sky");
            customization.hats = List("Hat", "None", "Beanie", "Crown", "Summit_Cap");
            customization.hats[2].IsLocked = true;
            customization.hats[3].requiresSteamStat = true;
            customization.hats[3].requiredSteamStatValue = 5;
            customization.fits = List("Outfit", "Classic", "Parka", "Diver");
            customization.sashes = List("Sash", "Plain", "Bronze", "Silver");
            customization.medals = List("Medal", "None", "Gold");
        }

        private static void BuildGui()
        {
            var gui = new GameObject("GUIManager", typeof(RectTransform)).AddComponent<GUIManager>();
            gui.emoteWheel = new GameObject("EmoteWheel", typeof(RectTransform));
            gui.emoteWheel.transform.SetParent(gui.transform, false);
            var label = new GameObject("Selected emote", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.font = new TMP_FontAsset { name = "Game font" };
            label.transform.SetParent(gui.emoteWheel.transform, false);
            for (int w = 0; w < 2; w++)
            {
                var wheel = new GameObject("Wheel " + w, typeof(RectTransform)).AddComponent<EmoteWheel>();
                wheel.transform.SetParent(gui.emoteWheel.transform, false);
                wheel.selectedEmoteName = label;
                wheel.data = Emotes.Skip(w * 6).Take(w == 0 ? 8 : 6).Select(id =>
                {
                    string key = "EMOTE_" + id.Substring(id.LastIndexOf('_') + 1).ToUpperInvariant();
                    LocalizedText.Table[key] = id.Substring(id.LastIndexOf('_') + 1);
                    var icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    return new EmoteWheelData
                    {
                        anim = id, emoteName = key,
                        emoteSprite = Sprite.Create(icon, new Rect(0, 0, 2, 2), Vector2.zero, 100, 0, SpriteMeshType.FullRect, default)
                    };
                }).ToArray();
            }
            gui.emoteWheel.SetActive(false);
            gui.backpackWheel = new GameObject("BackpackWheel").AddComponent<BackpackWheel>();
            gui.backpackWheel.transform.SetParent(gui.transform, false);
            gui.backpackWheel.gameObject.SetActive(false);
        }

        // A scout's visual rig: an animator over a skinned body, face layers, hats and sash.
        private static CustomizationRefs Rig(Transform root, Material material, RuntimeAnimatorController controller, out Animator animator)
        {
            var rig = new GameObject("Rig");
            rig.transform.SetParent(root, false);
            animator = rig.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            CustomizationRefs refs = root.gameObject.AddComponent<CustomizationRefs>();
            T Part<T>(string name, Transform parent, Vector3 at) where T : Renderer
            {
                var part = new GameObject(name);
                part.transform.SetParent(parent, false);
                part.transform.localPosition = at;
                if (typeof(T) == typeof(MeshRenderer))
                    part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f)) };
                T renderer = part.AddComponent<T>();
                renderer.sharedMaterials = new[] { material };
                return renderer;
            }
            Transform head = new GameObject("Head").transform;
            head.SetParent(rig.transform, false);
            head.localPosition = new Vector3(0, 1.4f, 0);
            refs.mainRenderer = Part<SkinnedMeshRenderer>("Body", rig.transform, Vector3.zero);
            refs.mainRenderer.sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.8f, 1.8f, 0.5f)) };
            refs.mainRenderer.bones = new[] { rig.transform, head };
            refs.mainRenderer.rootBone = rig.transform;
            refs.PlayerRenderers = new Renderer[] { refs.mainRenderer };
            refs.EyeRenderers = new Renderer[] { Part<MeshRenderer>("Eye L", head, new Vector3(-0.1f, 0, 0.3f)), Part<MeshRenderer>("Eye R", head, new Vector3(0.1f, 0, 0.3f)) };
            refs.mouthRenderer = Part<MeshRenderer>("Mouth", head, new Vector3(0, -0.2f, 0.3f));
            refs.accessoryRenderer = Part<MeshRenderer>("Accessory", head, new Vector3(0, 0, 0.31f));
            refs.playerHats = Enumerable.Range(0, 4).Select(i => (Renderer)Part<MeshRenderer>("Hat " + i, head, new Vector3(0, 0.4f, 0))).ToArray();
            refs.shorts = Part<MeshRenderer>("Shorts", rig.transform, new Vector3(0, 0.6f, 0));
            refs.skirt = Part<MeshRenderer>("Skirt", rig.transform, new Vector3(0, 0.6f, 0));
            refs.sashRenderer = Part<MeshRenderer>("Sash", rig.transform, new Vector3(0, 1f, 0));
            refs.medalRenderer = Part<MeshRenderer>("Medal", rig.transform, new Vector3(0, 1.1f, 0.3f));
            refs.sashAscentMaterials = new[] { new Material(material) { name = "Sash ascent" } };
            refs.thirdEye = Part<MeshRenderer>("Third eye", head, new Vector3(0, 0.15f, 0.3f)).gameObject;
            refs.thirdEye.SetActive(false);
            return refs;
        }

        // Loads a plug-in as BepInEx's chainloader does: its own object, then its info registered.
        public T Load<T>() where T : BaseUnityPlugin
        {
            // Each plug-in gets a GameObject of its own here, while BepInEx's chainloader adds
            // every plug-in as a component of one shared manager object. Here the plug-in's info
            // also enters Chainloader.PluginInfos only after the component is added, the reverse
            // of the chainloader's order.
            T plugin = new GameObject("BepInEx plug-in " + typeof(T).Name).AddComponent<T>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }

        // One frame at 60 a second: Update, then LateUpdate, on every live behaviour.
        public void Frame()
        {
            // Unlike Unity, no Start, FixedUpdate or OnGUI is ever sent. The Input System is
            // updated after the scripts rather than before them, and the clock moves by a fixed
            // step instead of measured time.
            MonoBehaviour[] live = UnityEngine.Object.FindAll<MonoBehaviour>();
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled) b.Send("Update");
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled) b.Send("LateUpdate");
            InputSystem.Update();
            Time.unscaledTime += Time.unscaledDeltaTime;
        }

        public void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += Time.unscaledDeltaTime) Frame();
        }

        // A press for one frame, then the release frame.
        public void Key(Key key)
        {
            Keyboard[key].isPressed = true;
            Frame();
            Keyboard[key].isPressed = false;
            Frame();
        }

        public void PadButton(GamepadButton button)
        {
            Pad[button].isPressed = true;
            Frame();
            Pad[button].isPressed = false;
            Frame();
        }

        private void Point(float x, float y)
        {
            Mouse.delta.Set(new Vector2(x, y) - Mouse.position.ReadValue());
            Mouse.position.Set(new Vector2(x, y));
        }

        // Screen pixels, from the bottom left as Unity counts them.
        public void Click(float x, float y) => Drag(x, y, x, y);

        // The pointer reaches the start on a frame of its own, before the press.
        public void Drag(float x1, float y1, float x2, float y2)
        {
            Point(x1, y1);
            Frame();
            Mouse.leftButton.isPressed = true;
            Frame();
            for (int i = 1; i <= 10 && (x1 != x2 || y1 != y2); i++)
            {
                Point(x1 + (x2 - x1) * i / 10, y1 + (y2 - y1) * i / 10);
                Frame();
            }
            Mouse.leftButton.isPressed = false;
            Frame();
        }

        public void ChangeScene(string name) => SceneManager.SetActiveScene(new Scene { name = name });

        // A player joins the room; the master client sends them its snapshot.
        public Player Join(int actor)
        {
            var player = new Player(actor);
            if (PhotonNetwork.IsMasterClient) Players.SyncToPlayer(player);
            return player;
        }

        // The scout's shown look, then every label and key of an open overlay page, keys with
        // their screen rectangles and the focused key marked.
        public string Describe()
        {
            var text = new StringBuilder();
            text.AppendLine("Scout shows: " + (Scout.refs.customization.Shown?.ToString() ?? "its passport look"));
            foreach (Canvas canvas in UnityEngine.Object.FindAll<Canvas>().Where(c => c.isActiveAndEnabled))
                foreach (Component part in canvas.GetComponentsInChildren<Component>())
                {
                    if (part is TMP_Text label) text.AppendLine("  label \"" + label.text + "\"");
                    else if (part is Outline ring)
                    {
                        var rect = (RectTransform)ring.transform;
                        Vector3 min = rect.TransformPoint(rect.rect.min), max = rect.TransformPoint(rect.rect.max);
                        text.AppendLine($"  key {ring.name} [{min.x:0},{min.y:0} - {max.x:0},{max.y:0}]" + (ring.enabled ? " (focus)" : ""));
                    }
                }
            return text.ToString();
        }
    }
}
