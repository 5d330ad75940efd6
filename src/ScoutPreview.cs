/*
 * Renders an offscreen square portrait of a scout. It clones a visual-only copy of a customization
 * dummy under a hidden stage object, strips the clone down to its animator, dummy and refs, and
 * gives it its own material instances. Create tries the passport's dummy or any loaded dummy
 * first, and otherwise clones a temporary ScoutModel dummy. Each RenderFrame call activates the
 * stage and reapplies the look only when it changed. It then samples the requested animator state
 * or clip at the given time, frames the camera from bounds measured once at construction, and
 * draws into the texture exposed as Picture. The stage is inactive between calls, and Dispose
 * destroys the stage, the texture, the baked mesh and the owned materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace EmotePersonalityOverhaul;

internal sealed class ScoutPreview : IDisposable
{
    private const int Size = 768;
    private static readonly int UseTalkSprites = Shader.PropertyToID("_UseTalkSprites");

    /// <summary>
    /// Id last prepared by RenderFrame; a different id triggers a rebind and a fresh lookup.
    /// stateHash stays 0 when no animator state matched, and clip is set only by the clip fallback.
    /// </summary>
    private string animation;
    private AnimationClip clip;
    private int stateHash;
    private readonly PreviewPose pose;
    /// <summary>
    /// Copy of the last applied look; null until the first ApplyLook, which makes that first call
    /// apply the costume.
    /// </summary>
    private CharacterCustomizationData previousLook;
    private Material sashBase;
    private readonly GameObject stage;
    private readonly PlayerCustomizationDummy dummy;
    private readonly Camera camera;
    private readonly RenderTexture target;
    /// <summary>
    /// Horizontal unit vector; because the stage and clone have identity rotation, rig space is
    /// world space for the clone.
    /// </summary>
    private readonly Vector3 lookDirection;

    internal Texture Picture => target;
    internal string Note { get; private set; }
    /// <summary>
    /// Stays 2 seconds until a state or clip length replaces it, and is the divisor for normalised
    /// time.
    /// </summary>
    internal float Duration { get; private set; } = 2f;

    /// <summary>
    /// If building from a found dummy throws, the message is traced and the ScoutModel fallback is
    /// tried; a failure there propagates to the caller.
    /// </summary>
    internal static ScoutPreview Create(PassportManager passport, Character scout, Action<string> trace)
    {
        var rig = passport ? passport.dummy : null;
        if (!rig)
            rig = Resources.FindObjectsOfTypeAll<PlayerCustomizationDummy>()
                .FirstOrDefault(d => d && d.anim && d.refs && d.refs.mainRenderer);
        if (rig)
        {
            try { return new ScoutPreview(passport, scout, rig); }
            catch (Exception ex) { trace("Passport rig unavailable, using scout mesh: " + ex.Message); }
        }

        // The model is disposed when Create returns, after the constructor has already cloned its
        // dummy.
        using var model = new ScoutModel(scout);
        return new ScoutPreview(null, scout, model.Dummy);
    }

    // Portrait rig cloned from the passport dummy, lit and framed on its own.
    private readonly HashSet<Material> ownedMaterials = new();
    private ScoutPreview(PassportManager passport, Character scout, PlayerCustomizationDummy source)
    {
        if (!source || !source.anim || !source.refs || !source.refs.mainRenderer)
            throw new InvalidOperationException("The passport preview rig is incomplete.");
        // Climbs to the nearest ancestor that contains the animator, refs and main renderer; it
        // becomes null if none does.
        var passportRig = source.transform;
        while (passportRig && (!source.anim.transform.IsChildOf(passportRig) ||
                               !source.refs.transform.IsChildOf(passportRig) ||
                               !source.refs.mainRenderer.transform.IsChildOf(passportRig)))
            passportRig = passportRig.parent;
        // The clone must carry no PhotonView or PassportManager, so only visuals are duplicated.
        if (!passportRig || passportRig.GetComponentInChildren<Photon.Pun.PhotonView>(true) ||
            passportRig.GetComponentInChildren<PassportManager>(true))
            throw new InvalidOperationException("Could not isolate a visual-only passport rig.");
        // View direction in rig space: the passport camera's forward, or the
        // reverse of the animator's forward when there is no camera.
        var lookCamera = passport && passport.dummyCamera
            ? Quaternion.Inverse(passportRig.rotation) * passport.dummyCamera.transform.forward
            : Quaternion.Inverse(passportRig.rotation) * -source.anim.transform.forward;
        // Flattened onto the ground plane so the portrait camera stays level, even when the
        // passport camera looks down.
        lookDirection = Vector3.ProjectOnPlane(lookCamera, Vector3.up).normalized;
        // A near-vertical view projects to almost zero length, so it falls back to looking along
        // -Z.
        if (lookDirection.sqrMagnitude < 0.5f) lookDirection = Vector3.back;
        stage = new GameObject("Emote Personality Overhaul • Passport preview");
        // Built inactive, so the cloned components do not start running before they are disabled
        // below.
        stage.SetActive(false);
        var camRight = passport && passport.dummyCamera ? passport.dummyCamera.transform.right : passportRig.right;
        // Placed 16 units to the right of the passport view, away from the original rig.
        stage.transform.position = passportRig.position + camRight.normalized * 16f;
        // Any failure below disposes whatever was already created and rethrows, letting Create
        // fall back.
        try
        {
            var rig = UnityEngine.Object.Instantiate(passportRig.gameObject, stage.transform, false);
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.identity;
            // The stage has unit scale, so the clone keeps the original's world size.
            rig.transform.localScale = passportRig.lossyScale;
            rig.SetActive(true);
            dummy = rig.GetComponentInChildren<PlayerCustomizationDummy>(true);
            if (!dummy || !dummy.anim || !dummy.refs || !dummy.anim.transform.IsChildOf(rig.transform))
                throw new InvalidOperationException("The cloned passport has no local animator.");
            // Throws if any refs field points outside the clone.
            ValidateReferences(dummy.refs, rig.transform);

            // Only the animator, the dummy and its references stay enabled.
            foreach (var behaviour in rig.GetComponentsInChildren<Behaviour>(true))
                if (behaviour != dummy.anim && behaviour != dummy && behaviour != dummy.refs)
                    behaviour.enabled = false;
            foreach (var collider in rig.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var body in rig.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            // Bitmask of every renderer layer in the clone; for example, layers 0 and 8 give 1 |
            // 256 = 257.
            var layers = 0;
            foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true))
                layers |= 1 << renderer.gameObject.layer;
            // Make the main renderer and its parents active and visible.
            var mainRenderer = dummy.refs.mainRenderer;
            // The walk stops at the stage, the clone's first ancestor outside itself.
            for (var child = mainRenderer.transform; child != stage.transform; child = child.parent)
                child.gameObject.SetActive(true);
            mainRenderer.enabled = true;
            mainRenderer.forceRenderingOff = false;
            // A shadows-only renderer would be invisible to the portrait camera.
            if (mainRenderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                mainRenderer.shadowCastingMode = ShadowCastingMode.On;
            // Keeps skinned bounds following the pose, so animated limbs are not culled offscreen.
            foreach (var deform in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                deform.updateWhenOffscreen = true;
            for (var child = dummy.anim.transform; child != stage.transform; child = child.parent)
                child.gameObject.SetActive(true);
            dummy.anim.enabled = true; // A component-disabled Animator cannot sample a local pose.
            // The clone is offscreen, so keep the animator sampling regardless.
            dummy.anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            dummy.anim.applyRootMotion = false;
            dummy.anim.fireEvents = false;
            // The dummy is only called directly (UpdateDummy, SetPlayer*) and gets no updates of
            // its own.
            dummy.enabled = false;
            // Active only while the look, face materials and rebind are applied; deactivated again
            // at 143.
            stage.SetActive(true);
            ApplyLocalLook(rig);
            // Match the clone's face materials to the scout's own.
            PortraitFaceMaterials.Apply(dummy.refs, scout.refs.customization.refs, ownedMaterials);

            // Use the scout's controller when it has one.
            var controller = scout.refs.animator.runtimeAnimatorController;
            if (controller) dummy.anim.runtimeAnimatorController = controller;
            // Rebinds after the controller swap, so the bindings match the new controller.
            dummy.anim.Rebind();
            pose = new PreviewPose(dummy.anim);
            pose.Prepare(false);
            dummy.anim.Update(0f);
            // Lets the animator keep its state when the stage is deactivated between frames.
            dummy.anim.keepAnimatorStateOnDisable = true;
            // Base sash material, reused as slot 0 whenever ApplyLook swaps the sash.
            var mats = dummy.refs.sashRenderer.sharedMaterials;
            if (mats.Length > 0) sashBase = mats[0];
            stage.SetActive(false);

            var cam = new GameObject("Portrait camera");
            cam.transform.SetParent(stage.transform, false);
            camera = cam.AddComponent<Camera>();
            camera.enabled = false; // We render explicitly offscreen.
            camera.orthographic = true; camera.aspect = 1f; camera.nearClipPlane = .01f;
            var sourceCam = passport ? passport.dummyCamera : null;
            // If the passport camera sees the main renderer's layer, its mask is narrowed to the
            // clone's renderer layers; otherwise those layers are used alone.
            camera.cullingMask = sourceCam && (sourceCam.cullingMask & (1 << mainRenderer.gameObject.layer)) != 0
                ? sourceCam.cullingMask & layers : layers;
            MatchPassportRenderer(sourceCam);
            camera.clearFlags = CameraClearFlags.SolidColor; camera.allowHDR = false; camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            // Initial orientation only; FrameScout repositions the camera on every frame.
            camera.transform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);
            // Parented to the camera, so the light keeps the same offset from the view at every
            // yaw.
            var lamp = new GameObject("Portrait light"); lamp.transform.SetParent(camera.transform, false);
            var light = lamp.AddComponent<Light>(); light.type = LightType.Point; light.intensity = .8f;
            light.range = 12f; light.cullingMask = camera.cullingMask;
            light.shadows = LightShadows.None;
            lamp.transform.localPosition = new Vector3(-1f, 1.4f, .8f);
            // Uses the packed float format where the device supports it, else 8-bit ARGB; the
            // depth buffer is 24 bits.
            var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float) ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGB32;
            target = new RenderTexture(Size, Size, 24, format);
            if (!target.Create()) throw new InvalidOperationException("Could not allocate camera target.");
            camera.targetTexture = target; target.filterMode = FilterMode.Bilinear;
            camera.backgroundColor = new Color32(108, 166, 209, 255);
            bakedBody = new Mesh();

            // Bounds are measured once, before any animation plays, so the framing does not shift
            // as limbs move.
            stage.SetActive(true);
            neutralBounds = MeasureScout();
            stage.SetActive(false);
        }
        catch { Dispose(); throw; }
    }

    // Under URP, give the preview camera the same renderer as the passport camera.
    private void MatchPassportRenderer(Camera source)
    {
        // Does nothing outside URP.
        if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset pipeline) return;
        var data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        data.renderPostProcessing = false;
        data.requiresDepthTexture = true;
        data.requiresColorTexture = true;
        // Without URP data on the passport camera, the pipeline's default renderer stays.
        if (!source || !source.TryGetComponent(out UniversalAdditionalCameraData original)) return;
        var active = original.scriptableRenderer;
        // SetRenderer takes an index, so the passport camera's renderer is looked up in the
        // pipeline's list; if it is not found, the default remains.
        for (var i = 0; active != null && i < pipeline.renderers.Length; i++)
        {
            if (pipeline.renderers[i] == active)
            {
                data.SetRenderer(i);
                return;
            }
        }
    }

    // The clone must not reference objects outside its own hierarchy.
    private static void ValidateReferences(CustomizationRefs refs, Transform root)
    {
        // Only live Components and GameObjects are checked; null, destroyed or other values pass.
        void RequireLocal(object value)
        {
            var transform = value is Component c && c ? c.transform :
                value is GameObject g && g ? g.transform : null;
            if (transform && !transform.IsChildOf(root))
                throw new InvalidOperationException("A passport cosmetic references an external object.");
        }
        if (!refs || !refs.transform.IsChildOf(root)) throw new InvalidOperationException("External customization rig.");
        // Checks every public field except customization; arrays are checked item by item.
        foreach (var field in typeof(CustomizationRefs).GetFields())
        {
            if (field.Name == "customization") continue;
            var value = field.GetValue(refs);
            if (value is Array array) foreach (var item in array) RequireLocal(item);
            else RequireLocal(value);
        }
    }

    // Gives the clone its own material instances, then applies the local
    // player's look. Materials that existed before are never owned.
    private Renderer[] renderers; private HashSet<Material> borrowed;
    private void ApplyLocalLook(GameObject clone)
    {
        // Cached for ApplyLook, which scans these renderers to prune materials.
        renderers = clone.GetComponentsInChildren<Renderer>(true);
        // Snapshot of every loaded material; nothing in it is ever adopted or destroyed.
        borrowed = Resources.FindObjectsOfTypeAll<Material>().ToHashSet();
        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials;
            // Copies each shared material so later edits cannot touch the passport's own
            // materials.
            for (var i = 0; i < materials.Length; i++)
                if (materials[i])
                { materials[i] = new Material(materials[i]); ownedMaterials.Add(materials[i]); }
            renderer.materials = materials;
        }
        // The finally block adopts the instances UpdateDummy created, even if it throws; Unity
        // names materials instanced through Renderer.material with an " (Instance)" suffix.
        try { dummy.UpdateDummy(Photon.Pun.PhotonNetwork.LocalPlayer); }
        finally
        {
            // Take ownership of the instances created while updating.
            foreach (var renderer in renderers)
                foreach (var material in renderer.sharedMaterials)
                    if (material && !borrowed.Contains(material) &&
                        material.name.EndsWith(" (Instance)", StringComparison.Ordinal))
                        ownedMaterials.Add(material);
        }
    }

    /// <summary>
    /// Property-block values override material values, so talk sprites are turned off on the
    /// material and in any non-empty renderer-wide or slot-0 block.
    /// </summary>
    private static void ApplyPassportMouth(Renderer mouth, Texture texture)
    {
        SetMap(mouth, texture);
        mouth.material.SetInt(UseTalkSprites, 0);
        var block = new MaterialPropertyBlock();
        mouth.GetPropertyBlock(block);
        if (!block.isEmpty) { block.SetInt(UseTalkSprites, 0); mouth.SetPropertyBlock(block); }
        mouth.GetPropertyBlock(block, 0);
        if (!block.isEmpty) { block.SetInt(UseTalkSprites, 0); mouth.SetPropertyBlock(block, 0); }
    }

    /// <summary>
    /// Renderer.material may create an instance here; ApplyLook's scan adopts it. Blocks are
    /// updated only where they already override the texture.
    /// </summary>
    private static void SetMap(Renderer renderer, Texture map)
    {
        var property = CharacterCustomization.MainTex;
        renderer.material.SetTexture(property, map);
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        if (block.HasTexture(property)) { block.SetTexture(property, map); renderer.SetPropertyBlock(block); }
        renderer.GetPropertyBlock(block, 0);
        if (block.HasTexture(property)) { block.SetTexture(property, map); renderer.SetPropertyBlock(block, 0); }
    }

    // Live preview/render API. The look is applied only when it changes;
    // per-frame work is pose sampling plus a camera render.
    internal void RenderFrame(string id, CharacterCustomizationData look, float seconds,
                              bool loop, bool closeUp, float yaw)
    {
        // The finally block deactivates the stage again and restores the previously active
        // RenderTexture.
        stage.SetActive(true);
        var previous = RenderTexture.active;
        try
        {
            // ApplyLook runs only when Category.Same reports a difference from the stored look.
            if (!Category.Same(look, previousLook)) ApplyLook(look);
            var anim = dummy.anim;
            if (animation != id)
            {
                animation = id; stateHash = 0; clip = null; Note = null;
                // Returns to the rest pose before the lookup, so no pose from the previous
                // animation remains.
                anim.Rebind(); pose.Prepare(false); anim.Update(0f);
                // Play Dead skips the lookup and shows the outfit in the rest pose with a note.
                if (id == Presence.PlayDead)
                    Note = "Play Dead uses in-game physics · outfit preview";
                else
                {
                    // First tries the full path, for example the layer-0 name + ".Wave", then the
                    // bare id as a short name.
                    int hash = Animator.StringToHash(anim.GetLayerName(0) + "." + id);
                    if (!anim.HasState(0, hash)) hash = Animator.StringToHash(id);
                    if (anim.HasState(0, hash))
                    {
                        stateHash = hash; pose.Prepare(true);
                        anim.Play(hash, 0, 0f); anim.Update(0f);
                        // A minimum of 0.05 keeps the later seconds / Duration from dividing by
                        // nearly zero.
                        Duration = Mathf.Max(.05f, anim.GetCurrentAnimatorStateInfo(0).length);
                    }
                    else
                    {
                        // Fall back to sampling the controller's clip of that name.
                        clip = anim.runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == id);
                        if (clip) Duration = Mathf.Max(.05f, clip.length);
                        else Note = "Outfit preview · motion unavailable on this rig";
                    }
                }
            }
            // Tells the pose whether any motion is available on this frame.
            pose.Prepare(stateHash != 0 || clip);
            // With Duration 2 and seconds 5, looping gives Repeat(2.5, 1) = 0.5, while one-shot
            // clamps to 0.9999, holding the last frame instead of wrapping to 0.
            var normalised = loop ? Mathf.Repeat(seconds / Duration, 1f)
                                  : Mathf.Clamp(seconds / Duration, 0f, .9999f);
            // Update(0) applies the pose at that time without advancing it.
            if (stateHash != 0) { anim.Play(stateHash, 0, normalised); anim.Update(0f); }
            else if (clip) clip.SampleAnimation(anim.gameObject, normalised * Duration);
            FrameScout(closeUp, yaw);
            DrawFrame();
        }
        finally { RenderTexture.active = previous; stage.SetActive(false); }
    }

    /// <summary>
    /// Costume and skin are applied only when needed; hat, eyes, mouth, accessory, sash and medal
    /// are reapplied on every call.
    /// </summary>
    private void ApplyLook(CharacterCustomizationData look)
    {
        var refs = dummy.refs;
        var customization = Zorro.Core.Singleton<Customization>.Instance;
        var costume = previousLook == null || previousLook.currentOutfit != look.currentOutfit;
        if (costume) dummy.SetPlayerCostume(look.currentOutfit);
        if (costume || previousLook.currentSkin != look.currentSkin)
            dummy.SetPlayerColor(look.currentSkin);
        // The outfit can force its own hat index, overriding the chosen hat.
        var fit = customization.fits[look.currentOutfit];
        dummy.SetPlayerHat(fit.overrideHat ? fit.overrideHatIndex : look.currentHat);
        foreach (var eye in refs.EyeRenderers)
            SetMap(eye, customization.eyes[look.currentEyes].texture);
        ApplyPassportMouth(refs.mouthRenderer, customization.mouths[look.currentMouth].texture);
        var accessory = customization.accessories[look.currentAccessory];
        SetMap(refs.accessoryRenderer, accessory.texture);
        // Lower queues draw first, so drawUnderEye accessories get 3007 and the rest 3009.
        refs.accessoryRenderer.material.renderQueue = accessory.drawUnderEye ? 3007 : 3009;
        refs.accessoryEnabled = !accessory.isThirdEye;
        refs.thirdEye.SetActive(accessory.isThirdEye);
        var ascents = refs.sashAscentMaterials;
        // Two slots, base plus ascent; with 4 ascents, currentSash 9 clamps to index 3 and -1 to
        // index 0.
        if (sashBase && ascents.Length > 0)
            refs.sashRenderer.sharedMaterials = new[] { sashBase, ascents[Mathf.Clamp(look.currentSash, 0, ascents.Length - 1)] };
        refs.medalRenderer.gameObject.SetActive(look.currentMedal == 1);
        // Destroy owned material instances that no renderer uses any more.
        var inUse = new HashSet<Material>();
        // Marks the materials in use and adopts new instances made by SetMap and the SetPlayer
        // calls.
        foreach (var renderer in renderers)
            foreach (var material in renderer.sharedMaterials)
                if (material)
                {
                    inUse.Add(material);
                    if (!borrowed.Contains(material) &&
                        material.name.EndsWith(" (Instance)", StringComparison.Ordinal))
                        ownedMaterials.Add(material);
                }
        // sashBase is kept even when unused because later sash swaps reuse it; ToArray allows
        // removing from the set while iterating.
        foreach (var material in ownedMaterials.Where(m => m && m != sashBase && !inUse.Contains(m)).ToArray())
        { ownedMaterials.Remove(material); UnityEngine.Object.Destroy(material); }
        // The stored result is what the next Category.Same call compares against.
        previousLook = Category.Copy(look);
    }

    /// <summary>
    /// URP uses a single-camera request, other scriptable pipelines a standard request (throwing if
    /// unsupported), and the built-in pipeline a direct Render; the camera itself stays disabled.
    /// </summary>
    private void DrawFrame()
    {
        if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset)
        {
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
            RenderPipeline.SubmitRenderRequest(camera, request);
            return;
        }
        if (GraphicsSettings.currentRenderPipeline)
        {
            var request = new RenderPipeline.StandardRequest { destination = target };
            if (!RenderPipeline.SupportsRenderRequest(camera, request))
                throw new InvalidOperationException("Active pipeline does not support offscreen portraits.");
            RenderPipeline.SubmitRenderRequest(camera, request);
            return;
        }
        camera.Render();
    }

    // Bounds of the baked main mesh plus any visible hats.
    private readonly Mesh bakedBody; private Bounds neutralBounds;
    private Bounds MeasureScout()
    {
        var renderer = dummy.refs.mainRenderer;
        // Bakes the current pose of the skinned mesh into the reused mesh.
        renderer.BakeMesh(bakedBody); bakedBody.RecalculateBounds();
        var local = bakedBody.bounds;
        var bounds = new Bounds(
            renderer.transform.TransformPoint(local.center), Vector3.zero);
        // Transforms all eight corners rather than the extents, so rotation and scale widen the
        // world box correctly; for example, i = 5 (binary 101) picks max.x, min.y, max.z.
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? local.min.x : local.max.x,
                (i & 2) == 0 ? local.min.y : local.max.y,
                (i & 4) == 0 ? local.min.z : local.max.z);
            bounds.Encapsulate(renderer.transform.TransformPoint(corner));
        }
        foreach (var hat in dummy.refs.playerHats)
            if (hat && hat.enabled && hat.gameObject.activeInHierarchy) bounds.Encapsulate(hat.bounds);
        return bounds;
    }

    private void FrameScout(bool closeUp, float yaw)
    {
        // Yaw turns the view around the vertical axis, so 90 degrees views the scout from the
        // side.
        var direction = Quaternion.AngleAxis(yaw, Vector3.up) * lookDirection;
        var center = neutralBounds.center;
        var extent = neutralBounds.extents;
        // Largest half-extent; sizes outside 0.005 to 100 are rejected.
        var size = Mathf.Max(extent.x, extent.y, extent.z);
        if (size < .005f || size > 100f) throw new InvalidOperationException("Invalid preview bounds.");
        if (closeUp)
        {
            // Close-ups centre on the eyes.
            var eyes = dummy.refs.EyeRenderers;
            // Without an eye renderer, the close-up aims 55% of the half-height above the centre.
            center = eyes.Length > 0 && eyes[0] ? eyes[0].bounds.center :
                     center + Vector3.up * extent.y * .55f;
        }
        // For size 0.9: distance 2.7, orthographic size 1.17 (0.531 close-up), far plane 2.7 + 1.8
        // + 1 = 5.5.
        var distance = Mathf.Max(2f, size * 3f);
        camera.transform.SetPositionAndRotation(
            center - direction * distance, Quaternion.LookRotation(direction));
        camera.orthographicSize = size * (closeUp ? .59f : 1.3f);
        camera.farClipPlane = distance + size * 2f + 1f;
    }

    public void Dispose()
    {
        // Every resource is null-checked, so Dispose also handles a partly built preview;
        // destroying the stage removes the clone, camera and light.
        if (stage) { stage.SetActive(false); UnityEngine.Object.Destroy(stage); }
        if (target)
        {
            // Detaches the texture from the camera before releasing it.
            if (camera) camera.targetTexture = null;
            target.Release();
            UnityEngine.Object.Destroy(target);
        }
        if (bakedBody) UnityEngine.Object.Destroy(bakedBody);
        // Destroy only the material instances this preview owns.
        foreach (var material in ownedMaterials)
            if (material) UnityEngine.Object.Destroy(material);
    }
}
