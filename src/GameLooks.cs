using System.Collections.Generic;
using UnityEngine;
using BrateRix.Shared;

namespace FarLands;

// The materials the game's own models are drawn with, for one prefab's renderers.
//
// Where Seasons recolours a prefab, a hidden copy of the prefab's renderers is made, sharing the
// game's meshes and materials, and followed by Seasons as if it were a placed object; the
// materials the copy is given are handed out in place of the game's shared ones. The copies are
// made again when Seasonality's ruling, Seasons' appearance, or anything handed out changes;
// the slower of those checks runs at most every LookEvery seconds.
internal static class GameLooks
{
    // What the model is made from and whether its view needs recolouring, for the check.
    private sealed class Look
    {
        /// <summary>
        /// Null once destroyed, and Get then makes it again.
        /// </summary>
        public GameObject? Copy;
        public string Prefab;
        /// <summary>
        /// TreeVariant for forest trees, -1 for everything else.
        /// </summary>
        public int Variant;
        public bool? Recolors;
        // The game's renderer, and its copy's to follow in its place.
        public readonly Dictionary<MeshRenderer, MeshRenderer> Mirrors = new();
    }

    private const float LookEvery = 2f;
    private const int TreeVariant = 3;

    // The copies' parent, far below anywhere the camera is.
    private static readonly Vector3 Place = new(0, -5000, 0);

    private static GameObject? s_holder;
    private static bool s_asked;
    private static int s_revision;
    private static bool s_revisionKnown;
    private static bool s_trees;
    private static float s_nextLook;

    // The made ones, per prefab.
    private static readonly Dictionary<GameObject, Look> s_looks = new();

    // What was handed over, for noticing it changing.
    private struct Given
    {
        public MeshRenderer Mirror;
        public Material[] Materials;
        public int Signature;
    }
    private static readonly List<Given> s_given = new();
    private static readonly HashSet<MeshRenderer> s_givenBy = new();
    private static readonly HashSet<Material> s_handed = new();
    private static readonly HashSet<Texture> s_masks = new();
    private static readonly Vector4[] s_palette = new Vector4[8];
    private static readonly List<Material> s_temp = new();
    private static readonly List<Material> s_prefab = new();
    // Prefabs Seasons did not vary when they were asked for.
    private static readonly HashSet<string> s_plain = new();

    // Seasonality's count the last time this was asked; one that has moved since means its
    // ruling changed.
    private static int s_seasonalitySeen;
    /// <summary>
    /// Snapshots are taken once, and again only after Clear resets s_asked.
    /// </summary>
    private static void Ask()
    {
        if (s_asked) return;
        s_asked = true;
        SeasonalityLink.Watch();
        s_seasonalitySeen = SeasonalityLink.Changes;
        s_trees = SeasonsApi.Trees;
        // Whether the appearance was known as settled, and which revision it was.
        s_revisionKnown = s_trees && !SeasonsApi.IsAppearanceUpdating();
        s_revision = s_revisionKnown ? SeasonsApi.AppearanceRevision() : 0;
    }

    public static int Version { get; private set; }

    // The materials to draw this renderer of the prefab with: the copy's where Seasons varies the
    // prefab, the game's own otherwise.
    public static Material[] Materials(GameObject prefab, MeshRenderer r, bool forestTree = false)
    {
        Ask();
        if (!SeasonsLink.Present) return r.sharedMaterials;
        if (!SeasonsLink.Varies(prefab.name))
        {
            // Recorded so that Changed can notice Seasons starting to vary it later.
            s_plain.Add(prefab.name);
            return r.sharedMaterials;
        }
        if (!Get(prefab, forestTree).Mirrors.TryGetValue(r, out var mirror))
            return r.sharedMaterials;
        var materials = mirror.sharedMaterials;
        // Only the first handout of a copy is recorded, and Changed compares against it.
        if (s_givenBy.Add(mirror))
            s_given.Add(new Given { Mirror = mirror, Materials = materials, Signature = Signature(materials) });
        foreach (var material in materials)
            if (material != null) s_handed.Add(material);
        return materials;
    }

    // The recolour Seasons gives a tree's copy for this renderer's slot.
    public static bool Recolor(GameObject prefab, MeshRenderer r, int slot, out Texture mask, Vector4[] palette)
    {
        mask = null!;
        // No copy is made here. A tree recolour exists only for a copy that Recolors or Materials
        // made with the tree variant.
        if (!SeasonsApi.Trees || !s_looks.TryGetValue(prefab, out var look) ||
            look.Copy == null || look.Variant != TreeVariant) return false;
        if (!look.Mirrors.TryGetValue(r, out var mirror) || mirror == null) return false;
        if (!SeasonsApi.TryGetRecolor(mirror, slot, out mask, palette)) return false;
        s_masks.Add(mask);
        return true;
    }

    // Whether Seasons recolours any slot of this tree's copy, asked once per copy.
    public static bool Recolors(GameObject prefab)
    {
        Ask();
        if (!SeasonsApi.Trees || !SeasonsLink.Varies(prefab.name)) return false;
        var look = Get(prefab, true);
        // Cached per copy. Clear drops the copy, and the next ask checks again.
        if (look.Recolors.HasValue) return look.Recolors.Value;
        var recolors = false;
        foreach (var mirror in look.Mirrors.Values)
        {
            if (mirror == null) continue;
            // The search stops at the first slot Seasons recolours.
            for (int count = mirror.sharedMaterials.Length, slot = 0; slot < count && !recolors; slot++)
                if (SeasonsApi.TryGetRecolor(mirror, slot, out var mask, s_palette))
                {
                    s_masks.Add(mask);
                    recolors = true;
                }
            if (recolors) break;
        }
        look.Recolors = recolors;
        return recolors;
    }

    // Whether anything recolours the game's models, so that they are followed.
    public static bool Follows => SeasonsLink.Present || SeasonalityLink.Watch();

    // Whether it has changed since this last knew, and clears (as Clear() would) when it has,
    // since the copies left were made before the change.
    public static bool Watch()
    {
        if (!Changed()) return false;
        Clear();
        // Callers can compare Version to learn that the handed-out materials are stale.
        Version++;
        return true;
    }

    public static bool Changed()
    {
        // Before anything was asked, nothing has been handed out that could be stale.
        if (!s_asked) return false;
        if (SeasonalityLink.Changes != s_seasonalitySeen) return true;
        // Seasons' tree support having gone since this asked.
        if (s_trees && !SeasonsApi.Trees) return true;
        // A material handed over, or a mask, that has since been destroyed.
        foreach (var material in s_handed)
            if (material == null) return true;
        foreach (var mask in s_masks)
            if (mask == null) return true;
        var trees = SeasonsApi.Trees;
        var updating = trees && SeasonsApi.IsAppearanceUpdating();
        // A settled revision is compared on every call, not only every LookEvery. If it was
        // unknown at Ask, the first settled state counts as a change.
        if (trees && !updating)
        {
            // A settled appearance that is not the one the copies were made under.
            if (!s_revisionKnown ||
                SeasonsApi.AppearanceRevision() != s_revision)
                return true;
        }
        if (Time.unscaledTime < s_nextLook) return false;
        // The next look is set before the updating test, so while the appearance is updating the
        // check waits another LookEvery.
        s_nextLook = Time.unscaledTime + LookEvery;
        // While the appearance is still being worked out, a copy made now would only be found
        // changed again once it settles.
        if (trees ? updating : SeasonsLink.VariantsUpdating) return false;
        foreach (var name in s_plain)
            if (SeasonsLink.Varies(name)) return true;
        // The copies are followed again first, so materials Seasons has given them since are what
        // gets compared.
        foreach (var model in s_looks.Values)
            Follow(model);
        Count();
        // A copy gone, or given other materials than were handed over.
        foreach (var given in s_given)
        {
            if (given.Mirror == null) return true;
            // Materials are compared by reference, slot for slot.
            given.Mirror.GetSharedMaterials(s_temp);
            if (s_temp.Count != given.Materials.Length) return true;
            for (var i = 0; i < s_temp.Count; i++)
                if (!ReferenceEquals(s_temp[i], given.Materials[i])) return true;
            // A field changed inside a live material: the reference is unchanged, but the setting
            // is not.
            if (Signature(given.Materials) != given.Signature) return true;
        }
        return false;
    }

    // Every copy is destroyed, and everything handed over forgotten.
    public static void Clear()
    {
        // Nothing has been asked or made, so there is nothing to undo.
        if (!s_asked && s_holder == null) return;
        foreach (var model in s_looks.Values)
            if (model.Copy != null) SeasonsLink.Unfollow(model.Copy);
        s_looks.Clear(); s_given.Clear(); s_givenBy.Clear();
        s_handed.Clear(); s_masks.Clear(); s_plain.Clear();
        // The next ask takes fresh snapshots of Seasonality's count, the tree support and the
        // revision.
        s_asked = false; s_revisionKnown = false;
        // Unity defers Destroy to the end of the frame, but the holder is forgotten at once, so
        // Get makes a new one.
        if (s_holder != null) UnityEngine.Object.Destroy(s_holder);
        s_holder = null;
        FarLandsDiagnostics.LooksFollowed = FarLandsDiagnostics.LooksAsked = 0;
    }

    // The copy to render instances of this prefab with, made the first time it is asked for:
    // the prefab's hierarchy with its meshes and materials shared, and LODGroups aimed at the
    // copy's renderers rather than the original's.
    private static Look Get(GameObject prefab, bool forestTree)
    {
        // The holder's copies share the prefab's meshes and materials rather than owning new ones.
        if (s_looks.TryGetValue(prefab, out var look) && look.Copy != null) return look;
        if (s_holder == null)
        {
            s_holder = new GameObject("FarLands game looks");
            s_holder.SetActive(false);
            s_holder.transform.position = Place;
            // The holder survives scene loads. Only Clear destroys it.
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        look = new Look
        {
            Prefab = prefab.name,
            Variant = forestTree ? TreeVariant : -1,
        };
        var transforms = new Dictionary<Transform, Transform>();
        var copy = Mirror(prefab.transform, s_holder.transform, look, transforms);
        look.Copy = copy.gameObject;
        foreach (var source in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = source.GetLODs();
            for (var i = 0; i < lods.Length; i++)
            {
                var renderers = new List<Renderer>();
                foreach (var renderer in lods[i].renderers)
                    if (renderer is MeshRenderer view &&
                        look.Mirrors.TryGetValue(view, out var mirror))
                        renderers.Add(mirror);
                lods[i].renderers = renderers.ToArray();
            }
            // The group goes on the copy of the object that held the original, found through the
            // map Mirror filled.
            transforms[source.transform].gameObject.AddComponent<LODGroup>().SetLODs(lods);
        }
        s_looks[prefab] = look;
        Follow(look);
        Count();
        return look;
    }

    // With Seasons' tree support, followed with the copy's variant; otherwise followed plainly.
    private static void Follow(Look look)
    {
        if (SeasonsApi.Trees)
            SeasonsApi.FollowWithVariant(look.Copy!, look.Prefab, look.Variant);
        else
            SeasonsLink.Follow(look.Copy!, look.Prefab);
    }

    // A name, layer and local placement the same as the original's, with its mesh and shared
    // materials where it has a mesh renderer, and its children copied the same way.
    private static Transform Mirror(Transform from, Transform parent, Look look,
        Dictionary<Transform, Transform> transforms)
    {
        var copy = new GameObject(from.name) { layer = from.gameObject.layer };
        var transform = copy.transform;
        transform.SetParent(parent, false);
        transform.localPosition = from.localPosition;
        transform.localRotation = from.localRotation;
        transform.localScale = from.localScale;
        // Only the object's own active flag is copied. The holder above keeps the whole tree
        // hidden anyway.
        if (!from.gameObject.activeSelf) copy.SetActive(false);
        transforms[from] = transform;
        var view = from.GetComponent<MeshRenderer>();
        if (view != null)
        {
            var source = from.GetComponent<MeshFilter>();
            // A MeshRenderer without a MeshFilter gets no mirror, so Materials falls back to the
            // game's own materials for it.
            if (source != null)
            {
                copy.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                var mirror = copy.AddComponent<MeshRenderer>();
                mirror.sharedMaterials = view.sharedMaterials;
                look.Mirrors[view] = mirror;
            }
        }
        for (var i = 0; i < from.childCount; i++)
            Mirror(from.GetChild(i), transform, look, transforms);
        return transform;
    }

    // A fingerprint of the materials: each one's CRC and the textures bound to it.
    private static readonly List<int> s_textures = new();
    private static int Signature(Material[] materials)
    {
        // Arithmetic wraps on overflow. A single null material gives 17 × 31 = 527.
        var signature = 17;
        foreach (var material in materials)
        {
            if (material == null) { signature *= 31; continue; }
            signature = signature * 31 + material.ComputeCRC();
            material.GetTexturePropertyNameIDs(s_textures);
            foreach (var texture in s_textures)
            {
                var bound = material.GetTexture(texture);
                signature = signature * 31 + (bound != null ? bound.GetInstanceID() : 0);
            }
        }
        return signature;
    }

    // How many copies there are, and how many of them draw with materials other than the game's.
    private static void Count()
    {
        var followed = 0;
        foreach (var look in s_looks.Values)
        {
            foreach (var pair in look.Mirrors)
            {
                if (pair.Key == null || pair.Value == null) continue;
                pair.Key.GetSharedMaterials(s_prefab);
                pair.Value.GetSharedMaterials(s_temp);
                var changed = false;
                // Only the slots both lists have are compared.
                for (var i = 0; i < s_temp.Count && i < s_prefab.Count; i++)
                    changed |= !ReferenceEquals(s_temp[i], s_prefab[i]);
                // Each copy is counted once, at its first renderer that differs.
                if (changed) { followed++; break; }
            }
        }
        FarLandsDiagnostics.LooksAsked = s_looks.Count;
        FarLandsDiagnostics.LooksFollowed = followed;
    }
}
