/*
 * Stores per-emote customization presets in a BepInEx config file and builds a hidden copy of a
 * scout's visual hierarchy for previewing them. Presets finds emote ids on loaded EmoteWheel
 * objects and binds one Preset per id, holding an Enabled flag and one integer per Category.
 * Preset.Commit writes a whole selection and saves it once, and Apply overlays the chosen values
 * onto a copy of customization data. ScoutModel clones a Character's bones, animator and renderers
 * under an inactive root, and PreviewPose resets pointing, grounded, emote and layer-weight state
 * on an animator.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.UI;
namespace EmotePersonalityOverhaul;
internal sealed class Preset
{
    readonly ConfigFile file;
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ConfigEntry<int>[] Values;
    internal Preset(ConfigFile file, string id)
    {
        this.file = file;
        // Escaping keeps arbitrary ids usable as section names; for example, id "a b" becomes
        // section "Emote.a%20b".
        string section = "Emote." + Uri.EscapeDataString(id);
        Enabled = file.Bind(section, "Enabled", false, "Apply this preset when performing this emote.");
        // Entries are built in Category.All order, so Values[i] always pairs with Category.All[i],
        // which Apply relies on.
        Values = Category.All.Select(c => file.Bind(section, c.Name, -1, "Native passport index. -1 keeps the original. Unavailable or locked choices are ignored.")).ToArray();
    }
    /// <summary>
    /// Auto-save is suspended so all entries are written and saved once; if any write or the save
    /// throws, the earlier values and flag are restored before rethrowing, and the caller's
    /// SaveOnConfigSet setting comes back in every case.
    /// </summary>
    internal void Commit(bool enabled, int[] selection)
    {
        if (selection.Length != Values.Length)
            throw new ArgumentException("Invalid preset size.");
        // The snapshot is taken before any write so the catch block can roll back to it.
        int[] old = Values.Select(v => v.Value).ToArray();
        bool was = Enabled.Value, save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try
        {
            for (int i = 0; i < Values.Length; i++)
                Values[i].Value = selection[i];
            Enabled.Value = enabled;
            file.Save();
        }
        catch
        {
            for (int i = 0; i < Values.Length; i++)
                Values[i].Value = old[i];
            Enabled.Value = was;
            throw;
        }
        finally
        {
            file.SaveOnConfigSet = save;
        }
    }
    /// <summary>
    /// Writes go into the result of Category.Copy, not into original. Negative values and values
    /// the category rejects leave the copied value, so with Values {-1, 3} and 3 selectable only
    /// the second category changes.
    /// </summary>
    internal CharacterCustomizationData Apply(CharacterCustomizationData original)
    {
        CharacterCustomizationData resolved = Category.Copy(original);
        for (int i = 0; i < Values.Length; i++)
        {
            int selected = Values[i].Value;
            if (selected < 0) continue;
            if (Category.All[i].Selectable(selected))
                Category.All[i].Write(resolved, selected);
        }
        return resolved;
    }
}
internal sealed class Presets
{
    /// <summary>
    /// All three maps are keyed by the emote's anim string with ordinal comparison, so ids
    /// differing only in case stay separate.
    /// </summary>
    readonly Dictionary<string, Preset> items = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> labels = new(StringComparer.Ordinal);
    readonly Dictionary<string, Sprite> icons = new(StringComparer.Ordinal);
    readonly ConfigFile file;
    /// <summary>
    /// The second argument is false, so constructing the ConfigFile does not write the file.
    /// </summary>
    internal Presets(string path) { file = new(path, false); }
    internal Sprite Icon(string id) => icons.TryGetValue(id, out var v) ? v : null;
    /// <summary>
    /// Falls back to the raw id when no localized label was found.
    /// </summary>
    internal string Label(string id) => labels.TryGetValue(id, out var v) ? v : id;
    /// <summary>
    /// A new preset binds several entries; auto-save is held off during binding and replaced by a
    /// single save when it had been on.
    /// </summary>
    internal Preset Get(string id)
    {
        if (!items.TryGetValue(id, out var value))
        {
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { items.Add(id, value = new(file, id)); }
            finally { file.SaveOnConfigSet = save; }
            if (save) file.Save();
        }
        return value;
    }
    /// <summary>
    /// Returns ids in the order the wheels list them, then ids only known from earlier calls,
    /// sorted ordinally; with wheels giving [wave, sit] and a stored "old", the result is [wave,
    /// sit, old].
    /// </summary>
    internal string[] Discover()
    {
        // With auto-save off, each Get below skips its own save; the flag is set to true
        // afterwards rather than restored.
        file.SaveOnConfigSet = false;
        var found = new List<string>();
        int before = items.Count;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // wheels in the scene.
            foreach (EmoteWheel wheel in Resources.FindObjectsOfTypeAll<EmoteWheel>())
                if (wheel && wheel.data != null)
                    foreach (EmoteWheelData item in wheel.data)
                        if (item && !string.IsNullOrWhiteSpace(item.anim) && !found.Contains(item.anim))
                        {
                            // The found check means the first wheel listing an id supplies its
                            // icon and label for this call.
                            found.Add(item.anim);
                            icons[item.anim] = item.emoteSprite;
                            Get(item.anim);
                            if (!string.IsNullOrWhiteSpace(item.emoteName))
                            {
                                string text = LocalizedText.GetText(item.emoteName, true);
                                if (!string.IsNullOrWhiteSpace(text)) labels[item.anim] = text;
                            }
                        }
        }
        finally { file.SaveOnConfigSet = true; }
        // The file is saved only when new presets were bound.
        if (items.Count != before) file.Save();
        return found.Concat(items.Keys.Except(found).OrderBy(x => x, StringComparer.Ordinal)).ToArray();
    }
}
/// <summary>Pose for the scout preview.</summary>
internal sealed class PreviewPose
{
    /// <summary>
    /// Hashes are computed once; the constructor records which of these parameters the controller
    /// declares, so Prepare only sets existing ones.
    /// </summary>
    static readonly int Point = Animator.StringToHash("Point");
    static readonly int PointX = Animator.StringToHash("Point X");
    static readonly int PointY = Animator.StringToHash("Point Y");
    static readonly int Grounded = Animator.StringToHash("Is Grounded");
    static readonly int Emote = Animator.StringToHash("Emote");
    readonly Animator animator;
    readonly bool point, pointX, pointY, grounded, emote;
    internal PreviewPose(Animator animator)
    {
        this.animator = animator;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool)
            {
                if (parameter.nameHash == Point) point = true;
                if (parameter.nameHash == Grounded) grounded = true;
                if (parameter.nameHash == Emote) emote = true;
            }
            if (parameter.type == AnimatorControllerParameterType.Float)
            {
                if (parameter.nameHash == PointX) pointX = true;
                if (parameter.nameHash == PointY) pointY = true;
            }
        }
    }
    /// <summary>
    /// Layers from index 1 get zero weight, and the base layer 0 stays untouched.
    /// </summary>
    internal void Prepare(bool playingEmote)
    {
        if (point) animator.SetBool(Point, false);
        if (pointX) animator.SetFloat(PointX, 0f);
        if (pointY) animator.SetFloat(PointY, 0f);
        if (grounded) animator.SetBool(Grounded, true);
        if (emote) animator.SetBool(Emote, playingEmote);
        for (int i = 1; i < animator.layerCount; i++)
            animator.SetLayerWeight(i, 0f);
    }
}
internal sealed class ScoutModel : IDisposable
{
    readonly GameObject root;
    readonly Dictionary<Transform, Transform> bones = new();
    readonly Dictionary<Renderer, Renderer> meshes = new();
    internal readonly PlayerCustomizationDummy Dummy;
    internal ScoutModel(Character scout)
    {
        // The root is created inactive and before the try, so copied components stay dormant and a
        // partly built copy can still be destroyed.
        root = new("Expedition scout visual template");
        root.SetActive(false);
        try
        {
            CustomizationRefs src = scout.refs.customization.refs;
            Animator animator = scout.refs.animator;
            root.transform.SetPositionAndRotation(scout.transform.position, scout.transform.rotation);
            root.transform.localScale = scout.transform.lossyScale;
            // Mapping the scout's own transform to the root ends Bone's recursion there; a source
            // bone outside the scout's hierarchy reaches a null parent and throws.
            bones.Add(scout.transform, root.transform);
            Dummy = root.AddComponent<PlayerCustomizationDummy>();
            // The new Animator sits on the copy of the original animator's transform, so its bone
            // layout matches the source.
            Animator copied = Bone(animator.transform).gameObject.AddComponent<Animator>();
            copied.runtimeAnimatorController = animator.runtimeAnimatorController;
            copied.avatar = animator.avatar;
            copied.fireEvents = false;
            Dummy.anim = copied;
            CustomizationRefs refs = root.AddComponent<CustomizationRefs>();
            Dummy.refs = refs;
            // The cast requires the main renderer's copy to be skinned.
            refs.mainRenderer = (SkinnedMeshRenderer)Mesh(src.mainRenderer);
            refs.PlayerRenderers = src.PlayerRenderers.Select(Mesh).ToArray();
            refs.EyeRenderers = src.EyeRenderers.Select(Mesh).ToArray();
            refs.playerHats = src.playerHats.Select(Mesh).ToArray();
            refs.shorts = Mesh(src.shorts);
            refs.skirt = Mesh(src.skirt);
            refs.mouthRenderer = Mesh(src.mouthRenderer);
            refs.accessoryRenderer = Mesh(src.accessoryRenderer);
            refs.sashRenderer = Mesh(src.sashRenderer);
            refs.medalRenderer = Mesh(src.medalRenderer);
            refs.sashAscentMaterials = src.sashAscentMaterials;
            refs.thirdEye = Bone(src.thirdEye.transform).gameObject;
            // Third-eye renderers are copied so they exist under the copied third eye, even though
            // refs does not list them.
            foreach (Renderer renderer in src.thirdEye.GetComponentsInChildren<Renderer>(true))
                Mesh(renderer);
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Recursively copies the parent chain first, then caches each copy so every source transform
    /// maps to exactly one copy.
    /// </summary>
    Transform Bone(Transform src)
    {
        if (!src) throw new InvalidOperationException("Invalid scout bone or external visual reference.");
        if (bones.TryGetValue(src, out Transform result)) return result;
        Transform parent = Bone(src.parent);
        result = new GameObject(src.name).transform;
        result.SetParent(parent, false);
        result.localPosition = src.localPosition;
        result.localRotation = src.localRotation;
        result.localScale = src.localScale;
        result.gameObject.layer = src.gameObject.layer;
        bones.Add(src, result);
        return result;
    }
    Renderer Mesh(Renderer source)
    {
        if (!source) return null;
        if (meshes.TryGetValue(source, out Renderer result)) return result;
        GameObject go = Bone(source.transform).gameObject;
        if (source is SkinnedMeshRenderer skinned)
        {
            SkinnedMeshRenderer copy = go.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = skinned.sharedMesh;
            // Null bones stay null so indices still line up with the mesh's bone weights.
            copy.bones = skinned.bones.Select(b => b ? Bone(b) : null).ToArray();
            copy.rootBone = skinned.rootBone ? Bone(skinned.rootBone) : null;
            copy.localBounds = skinned.localBounds;
            copy.quality = skinned.quality;
            copy.updateWhenOffscreen = true;
            result = copy;
        }
        else if (source is MeshRenderer && source.TryGetComponent(out MeshFilter filter))
        {
            go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            result = go.AddComponent<MeshRenderer>();
        }
        else
            throw new InvalidOperationException("Unsupported scout renderer " + source.GetType().Name);
        result.sharedMaterials = source.sharedMaterials;
        result.enabled = true;
        meshes.Add(source, result);
        return result;
    }
    public void Dispose()
    {
        // Destroying the root removes every copied bone and renderer with it; Unity performs the
        // destroy after the current frame's update.
        if (root) UnityEngine.Object.Destroy(root);
    }
}
