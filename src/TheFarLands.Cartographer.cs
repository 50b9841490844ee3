/*
 * Hides the game's own renderers for pieces in zones the far buildings cover, and turns them on
 * again once a zone is no longer wanted, spreading both jobs over frames within a time budget.
 * Each frame the caller marks zones with Want, polls Made before spawning far buildings, then
 * calls Step with the same frame number. Zones and waiting lists that were not touched with that
 * frame are restored or forgotten. Each hidden renderer is switched off through forceRenderingOff
 * and recorded in its zone's Off list, which restoring walks back. InstanceCreated hooks the
 * game's object and location creation, so pieces that turn up later in a held zone are hidden as
 * they arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FarLands {
  /// <summary>
  /// The constructor makes this instance the one InstanceCreated reports to. A newer hider takes
  /// that place, and Dispose gives it up only if it still holds it.
  /// </summary>
  sealed class PieceHider: IDisposable {
    // How many of a zone's pieces are checked a frame for having been made, after the first ask.
    public const int MadeLooks = 256;

    // How long (seconds) a zone can wait for the game to make another of its pieces before it counts as
    // made with the rest left out.
    public const float MadeLimit = 10f;
    /// <summary>
    /// The least time (milliseconds) the restore pass of Step gets, even when the caller's budget
    /// is smaller.
    /// </summary>
    public const double RestoreMs = 0.2;

    /// <summary>
    /// Fills the given list with a zone's ZDOs. The caller of this delegate clears the list
    /// afterwards.
    /// </summary>
    readonly Action<Vector2s, List<ZDO>> _piecesOf;
    /// <summary>
    /// Decides whether a newly created instance in a held zone is hidden at all.
    /// </summary>
    readonly Func<ZDO, bool> _merged;
    /// <summary>
    /// Gives a location part's data by hash. Null means parts with that hash are left showing.
    /// </summary>
    readonly Func<int, LocationParts> _partsOf;
    /// <summary>
    /// Per part hash, the prefab's renderer count and the indices of renderers to turn off. The
    /// entry is built once, on the first part seen with that hash.
    /// </summary>
    readonly Dictionary<int, Pick> _partPicks = new();
    /// <summary>
    /// The same zones as _list, keyed for lookup. _list gives Step an order it can remove from
    /// while walking backwards, and _free pools dropped Zone objects for reuse.
    /// </summary>
    readonly Dictionary<(int, int), Zone> _zones = new();
    readonly List<Zone> _list = new();
    readonly List<Zone> _free = new();
    /// <summary>
    /// Per-zone piece lists for Made, pooled like zones through _comingFree.
    /// </summary>
    readonly Dictionary<(int, int), Coming> _coming = new();
    readonly List<Coming> _comingList = new();
    readonly List<Coming> _comingFree = new();
    readonly Dictionary<int, Pick> _picks = new();
    /// <summary>
    /// Scratch lists, each emptied right after use, so none of the methods using them may run
    /// inside another.
    /// </summary>
    readonly List<Renderer> _renderers = new();
    readonly List<Renderer> _prefabRenderers = new();
    readonly List<int> _indices = new();
    readonly List<ZDO> _zdos = new();
    readonly Stopwatch _clock = new();
    /// <summary>
    /// The limit, in elapsed milliseconds, that OutOfTime checks _clock against.
    /// </summary>
    double _budget;

    public PieceHider(Action<Vector2s, List<ZDO>> piecesOf, Func<ZDO, bool> merged, Func<int, LocationParts> partsOf) {
      _piecesOf = piecesOf;
      _merged = merged;
      _partsOf = partsOf;
      InstanceCreated.Install();
      InstanceCreated.Hider = this;
    }

    // Turned off renderers.
    public int Hidden { get; private set; }

    // Bumped for every zone taken or dropped, for an overlay that has picked its own list of pieces to
    // count and so does not have to count them again.
    public int Version { get; private set; }

    public bool Holds(int zoneX, int zoneZ) => _zones.ContainsKey((zoneX, zoneZ));

    sealed class Zone {
      /// <summary>
      /// Next is the index of the next entry in Pieces to hide. WantFrame is the last frame Want
      /// named this zone.
      /// </summary>
      public int X, Z, WantFrame, Next;
      public bool Walked, Restoring;
      /// <summary>
      /// True once the piece list has been taken and every entry in it visited.
      /// </summary>
      public bool HidingDone => Walked && Next >= Pieces.Count;
      public readonly List<ZDOID> Pieces = new();
      /// <summary>
      /// Renderers this zone switched off, popped from the end when restoring.
      /// </summary>
      public readonly List<Renderer> Off = new();
      /// <summary>
      /// Each entry holds the holder's ZDO id, its transform, its kind and its child count at the
      /// last walk. HideLateParts compares that count to spot new children.
      /// </summary>
      public readonly List<(ZDOID, Transform, Holder, int)> Holders = new();
    }

    sealed class Coming {
      public int X, Z, AskFrame;
      public float Since;
      // Pieces before Next are made, the rest still to come; Cursor is where the search for made ones goes on.
      public readonly List<ZDOID> Pieces = new();
      public int Next, Cursor;
    }
    /// <summary>
    /// A zone must be wanted again in every frame, or the next Step starts restoring it.
    /// </summary>
    public void Want(int zoneX, int zoneZ, int frame) {
      if (_zones.TryGetValue((zoneX, zoneZ), out var zone)) {
        zone.WantFrame = frame;
        // Cancels a restore that is under way. Renderers still in Off stay off, and the zone is
        // walked afresh; SwitchOff skips any renderer that is already off.
        if (zone.Restoring) {
          zone.Restoring = false;
          zone.Walked = false;
          zone.Next = 0;
        }
      } else Take((zoneX, zoneZ), frame);
    }

    // Whether the far buildings' pieces there are all made yet, for the view to wait and spawn them once
    // there. The first ask checks every piece, later ones at most MadeLooks a frame.
    public bool Made(int zoneX, int zoneZ, int frame) {
      bool first = false;
      if (!_coming.TryGetValue((zoneX, zoneZ), out var coming)) {
        first = true;
        if (_comingFree.Count > 0) {
          coming = _comingFree[^1];
          _comingFree.RemoveAt(_comingFree.Count - 1);
        } else coming = new Coming();
        coming.X = zoneX;
        coming.Z = zoneZ;
        coming.Since = Time.unscaledTime;
        coming.Cursor = coming.Next = 0;
        // The zone's pieces are listed once per waiting period and kept until ForgetComing or
        // RestoreAll.
        _piecesOf(new Vector2s(zoneX, zoneZ), _zdos);
        foreach (var zdo in _zdos) coming.Pieces.Add(zdo.m_uid);
        _zdos.Clear();
        _coming[(zoneX, zoneZ)] = coming;
        _comingList.Add(coming);
      }
      coming.AskFrame = frame;
      // Already done on an earlier ask this frame or before, so nothing is checked again.
      if (coming.Next >= coming.Pieces.Count) return true;
      var manager = ZDOMan.instance;
      // With no ZDO manager, or no new piece made for MadeLimit seconds, the rest are given up on
      // and the zone counts as made.
      if (manager == null || Time.unscaledTime - coming.Since >= MadeLimit) {
        coming.Next = coming.Pieces.Count;
        return true;
      }
      // The first ask may look at every piece; later asks look at MadeLooks at most. With 1000
      // pieces and 900 made, a later ask checks min(256, 100) = 100.
      int before = coming.Next, budget = first ? coming.Pieces.Count : Math.Min(MadeLooks, coming.Pieces.Count - coming.Next);
      int cursor = Math.Max(coming.Cursor, coming.Next);
      for (; budget > 0 && coming.Next < coming.Pieces.Count; budget--) {
        // Wraps the search back to the first unmade piece, so pieces skipped earlier are looked at
        // again.
        if (cursor >= coming.Pieces.Count) cursor = coming.Next;
        var zdo = manager.GetZDO(coming.Pieces[cursor]);
        // A ZDO that is not created yet is skipped. A missing ZDO counts as made, so a deleted
        // piece does not hold the zone up.
        if (zdo != null && !zdo.Created) { cursor++; continue; }
        var uid = coming.Pieces[cursor];
        // Swaps the made piece to index Next, keeping made pieces as a prefix. With [a,b,c,d] and
        // only b and d made, the first ask ends with [b,d,c,a], Next 2 and Cursor 4.
        coming.Pieces[cursor] = coming.Pieces[coming.Next];
        coming.Pieces[coming.Next++] = uid;
        cursor = Math.Max(cursor + 1, coming.Next);
      }
      coming.Cursor = cursor;
      // Any progress restarts the MadeLimit wait.
      if (coming.Next > before) coming.Since = Time.unscaledTime;
      return coming.Next >= coming.Pieces.Count;
    }

    // A zone not asked about this frame is not waited for any more, and its list goes away again.
    void ForgetComing(int frame) {
      // Walks backwards and swap-removes, so entries not yet visited are never skipped.
      for (int i = _comingList.Count - 1; i >= 0; i--) {
        var coming = _comingList[i];
        if (coming.AskFrame == frame) continue;
        _comingList[i] = _comingList[^1];
        _comingList.RemoveAt(_comingList.Count - 1);
        _coming.Remove((coming.X, coming.Z));
        coming.Pieces.Clear();
        _comingFree.Add(coming);
      }
    }

    /// <summary>
    /// ForgetComing must run first, or lists for zones asked about this frame but not last frame
    /// would be lost.
    /// </summary>
    public void Step(int frame, double budgetMs) {
      ForgetComing(frame);
      HideLateParts();
      if (!AnyWork(frame)) return;
      _clock.Restart();
      // Restoring first, with at least RestoreMs, so dropped zones cannot wait forever behind
      // hiding. The clock is not restarted for hiding, so time spent restoring counts against
      // budgetMs.
      _budget = Math.Max(budgetMs, RestoreMs);
      // Walks backwards because Drop removes the zone at i.
      for (int i = _list.Count - 1; i >= 0; i--) {
        var zone = _list[i];
        if (zone.WantFrame == frame) continue;
        if (!zone.Restoring) {
          // No longer wanted: its renderers are turned on again, a few a frame.
          zone.Restoring = true;
          zone.Pieces.Clear();
          zone.Holders.Clear();
          zone.Walked = false;
          zone.Next = 0;
        }
        // Out of time mid-restore: the zone stays in the list, and this frame does no hiding at
        // all.
        if (!RestoreSome(zone)) return;
        Drop(i);
      }
      // With budgetMs 0.1 and a restore pass taking 0.15 ms, hiding finds itself out of time at
      // once.
      _budget = budgetMs;
      foreach (var zone in _list) {
        if (zone.Restoring || zone.HidingDone) continue;
        if (!HideSome(zone)) return;
      }
    }

    // Parts added to a location's or dungeon's holder since it was last walked are hidden as well.
    void HideLateParts() {
      var manager = ZDOMan.instance;
      if (manager == null) return;
      foreach (var zone in _list) {
        if (zone.Restoring) continue;
        for (int i = 0; i < zone.Holders.Count; i++) {
          (var uid, var t, var holds, int count) = zone.Holders[i];
          // Skips a destroyed holder, or one whose child count is unchanged since the last walk.
          if (t == null || t.childCount == count) continue;
          var zdo = manager.GetZDO(uid);
          // More children than before means only the new ones are walked. Fewer means the holder
          // is walked again from 0; SwitchOff skips renderers that are already off.
          if (zdo != null) HideParts(zdo, t, holds, zone, t.childCount > count ? count : 0);
        }
      }
    }

    // Whether any zone is no longer wanted this frame, is being restored or is not all hidden yet.
    bool AnyWork(int frame) {
      // Step returns early when every zone is wanted this frame and fully hidden.
      foreach (var zone in _list) if (zone.WantFrame != frame || zone.Restoring || !zone.HidingDone) return true;
      return false;
    }

    /// <summary>
    /// Restores one zone completely at once, ignoring the frame budget.
    /// </summary>
    public void Restore(int zoneX, int zoneZ) {
      if (!_zones.TryGetValue((zoneX, zoneZ), out var zone)) return;
      _budget = double.PositiveInfinity;
      RestoreSome(zone);
      Drop(_list.IndexOf(zone));
    }

    // For an overlay that needs the pieces' own GameObjects showing again, on closing the map.
    public void RestoreAll() {
      // An unlimited budget, so every zone is fully restored and dropped.
      _budget = double.PositiveInfinity;
      for (int i = _list.Count - 1; i >= 0; i--) {
        RestoreSome(_list[i]);
        Drop(i);
      }
      // Made starts each zone's list over at its next ask.
      foreach (var coming in _comingList) coming.Pieces.Clear();
      _comingList.Clear();
      _coming.Clear();
    }

    public void Dispose() {
      RestoreAll();
      // Restores first, so no renderer stays forced off once the hider is gone.
      if (InstanceCreated.Hider == this) InstanceCreated.Hider = null;
    }

    // Hides a piece the game makes in a held zone from here on, built or brought into the area.
    internal void Created(ZDO zdo, GameObject instance) {
      // Cheap exit, since this runs for every object the game creates.
      if (_list.Count == 0) return;
      var zone = ZoneSystem.GetZone(zdo.GetPosition());
      // Only zones being hidden, not restored, and only instances _merged accepts.
      if (!_zones.TryGetValue((zone.x, zone.y), out var held) || held.Restoring || !_merged(zdo)) return;
      HideInstance(zdo, instance, held);
    }

    bool OutOfTime() => _clock.Elapsed.TotalMilliseconds >= _budget;

    PieceHider.Zone Take((int, int) key, int frame) {
      // Version is bumped by both Take and Drop.
      Version++;
      Zone zone;
      if (_free.Count > 0) {
        zone = _free[^1];
        _free.RemoveAt(_free.Count - 1);
      } else zone = new Zone();
      zone.X = key.Item1;
      zone.Z = key.Item2;
      zone.WantFrame = frame;
      zone.Walked = zone.Restoring = false;
      zone.Next = 0;
      _zones[key] = zone;
      _list.Add(zone);
      return zone;
    }

    void Drop(int index) {
      // The Zone is cleared and pooled, so references to it must not outlive the drop.
      Version++;
      var zone = _list[index];
      _list.RemoveAt(index);
      _zones.Remove((zone.X, zone.Z));
      zone.Pieces.Clear();
      zone.Off.Clear();
      zone.Holders.Clear();
      _free.Add(zone);
    }

    bool HideSome(Zone zone) {
      if (OutOfTime()) return false;
      if (!zone.Walked) {
        // The same list the zone already asked the game to make with, when it was still on its way.
        if (_coming.TryGetValue((zone.X, zone.Z), out var coming) && coming.AskFrame == Time.frameCount)
          zone.Pieces.AddRange(coming.Pieces);
        else {
          // Otherwise the pieces are listed fresh from the delegate.
          _piecesOf(new Vector2s(zone.X, zone.Z), _zdos);
          foreach (var zdo in _zdos) zone.Pieces.Add(zdo.m_uid);
          _zdos.Clear();
        }
        zone.Walked = true;
        zone.Next = 0;
      }
      var scene = ZNetScene.instance;
      var manager = ZDOMan.instance;
      // Without a scene or manager, nothing can be found, so the zone is marked done.
      if (scene == null || manager == null) { zone.Next = zone.Pieces.Count; return true; }
      while (zone.Next < zone.Pieces.Count) {
        if (OutOfTime()) return false;
        // Next moves on before the null check, so a missing ZDO is passed over for good.
        var zdo = manager.GetZDO(zone.Pieces[zone.Next++]);
        if (zdo == null) continue;
        var instance = scene.FindInstance(zdo);
        // Pieces the game has not instantiated have nothing to hide now; Created catches them if
        // they appear later.
        if (instance != null) HideInstance(zdo, instance.gameObject, zone);
      }
      return true;
    }

    bool RestoreSome(Zone zone) {
      // Checks time before each renderer, so a large zone restores over several frames.
      while (zone.Off.Count > 0) {
        if (OutOfTime()) return false;
        int last = zone.Off.Count - 1;
        var r = zone.Off[last];
        zone.Off.RemoveAt(last);
        Hidden--;
        // A destroyed renderer is only taken off the count.
        if (r != null) r.forceRenderingOff = false;
      }
      return true;
    }

    void HideInstance(ZDO zdo, GameObject instance, Zone zone) {
      // PickOf gives null for an unknown prefab, and then every renderer is checked on its own.
      var pick = PickOf(zdo.GetPrefab());
      // Location proxies and dungeons hold their parts as children, which are walked part by part.
      if (pick != null && pick.Holds != Holder.Piece) { HideParts(zdo, instance.transform, pick.Holds, zone, 0); return; }
      // The prefab's hidden renderer indices are used only where the instance has as many renderers as the
      // prefab; otherwise each renderer is checked.
      instance.GetComponentsInChildren(true, _renderers);
      // Index lists are only valid when the instance's renderer count matches the prefab's.
      if (pick != null && pick.Count == _renderers.Count) {
        foreach (int i in pick.Off) SwitchOff(_renderers[i], zone);
      } else foreach (var r in _renderers) if (Hides(r)) SwitchOff(r, zone);
      _renderers.Clear();
    }

    // Hides the holder's children from the given one on, each by the location's hash or else by its own
    // name's, and notes how many children the holder had for a later walk.
    void HideParts(ZDO zdo, Transform t, Holder holds, Zone zone, int from) {
      // A location's children are all keyed by the location's hash, read from its ZDO. Dungeon
      // children use each child's own name hash.
      int key = holds == Holder.Location ? zdo.GetInt(ZDOVars.s_location, 0) : 0;
      for (int i = from; i < t.childCount; i++) {
        var child = t.GetChild(i);
        HidePart(child.gameObject, key != 0 ? key : child.name.GetStableHashCode(), zone);
      }
      // One entry per holder ZDO, updated in place, so repeated walks do not pile up entries.
      int index = zone.Holders.FindIndex(h => h.Item1 == zdo.m_uid);
      if (index < 0) zone.Holders.Add((zdo.m_uid, t, holds, t.childCount));
      else zone.Holders[index] = (zdo.m_uid, t, holds, t.childCount);
    }

    void HidePart(GameObject part, int hash, Zone zone) {
      var parts = _partsOf(hash);
      // Parts without part data are not hidden.
      if (parts == null) return;
      // Only the part's fixed renderers are hidden; their indices are taken once from the prefab, and a part
      // whose renderers do not match it in number is checked renderer by renderer.
      if (!_partPicks.TryGetValue(hash, out var pick)) {
        // Only renderers that Hides accepts and that the prefab's part data reports fixed are
        // listed.
        parts.Prefab.GetComponentsInChildren(true, _prefabRenderers);
        for (int i = 0; i < _prefabRenderers.Count; i++)
          if (Hides(_prefabRenderers[i]) && parts.IsFixed(_prefabRenderers[i].transform)) _indices.Add(i);
        _partPicks[hash] = pick = new Pick { Count = _prefabRenderers.Count, Off = _indices.ToArray() };
        _indices.Clear();
        _prefabRenderers.Clear();
      }
      part.GetComponentsInChildren(true, _renderers);
      if (pick.Count == _renderers.Count)
        foreach (int i in pick.Off) SwitchOff(_renderers[i], zone);
      else {
        // Built from the instance itself when its renderer count differs from the prefab's.
        var check = new LocationParts(part);
        foreach (var r in _renderers) if (Hides(r) && check.IsFixed(r.transform)) SwitchOff(r, zone);
      }
      _renderers.Clear();
    }

    void SwitchOff(Renderer r, Zone zone) {
      // A renderer already off is not recorded, so restoring never turns on one that was off
      // before.
      if (r.forceRenderingOff) return;
      r.forceRenderingOff = true;
      zone.Off.Add(r);
      Hidden++;
    }

    /// <summary>
    /// Count is the prefab's renderer count, Off the indices to turn off, and Holds the kind of
    /// object the prefab is.
    /// </summary>
    sealed class Pick {
      public int Count;
      public int[] Off;
      public Holder Holds;
    }
    enum Holder : byte { Piece, Location, Dungeon }
    Pick PickOf(int prefab) {
      if (_picks.TryGetValue(prefab, out var pick)) return pick;
      // Without a scene or a known prefab, null is returned and nothing is cached, so a later call
      // tries again.
      var prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
      if (prefabObject == null) return null;
      // A LocationProxy marks a location; otherwise a DungeonGenerator marks a dungeon; anything
      // else is a plain piece.
      var holds = prefabObject.GetComponent<LocationProxy>() != null ? Holder.Location
        : prefabObject.GetComponent<DungeonGenerator>() != null ? Holder.Dungeon : Holder.Piece;
      prefabObject.GetComponentsInChildren(true, _prefabRenderers);
      for (int i = 0; i < _prefabRenderers.Count; i++) if (Hides(_prefabRenderers[i])) _indices.Add(i);
      pick = new Pick { Count = _prefabRenderers.Count, Off = _indices.ToArray(), Holds = holds };
      _indices.Clear();
      _prefabRenderers.Clear();
      return _picks[prefab] = pick;
    }

    static readonly List<Material> s_materials = new();
    /// <summary>
    /// Only mesh and skinned mesh renderers are turned off, and only opaque ones.
    /// </summary>
    internal static bool Hides(Renderer r) => (r is MeshRenderer or SkinnedMeshRenderer) && !Transparent(r);
    static bool Transparent(Renderer r) {
      r.GetSharedMaterials(s_materials);
      bool transparent = false;
      // Render queue 3000 and up is Unity's transparent range; one such material makes the whole
      // renderer count as transparent.
      foreach (var m in s_materials) if (m != null && m.renderQueue >= 3000) { transparent = true; break; }
      s_materials.Clear();
      return transparent;
    }
  }

  // Instances the game makes afterwards, whether built or brought back into being, and locations it spawns
  // are handed to the hider, so that pieces turning up in a held zone are hidden too.
  static class InstanceCreated {
    static bool _installed;

    /// <summary>
    /// Patches once per process, however many hiders are made.
    /// </summary>
    public static void Install() {
      if (_installed) return;
      _installed = true;
      var harmony = new HarmonyLib.Harmony("ru.renvitia.farlands.pieces");
      Patch(harmony, HarmonyLib.AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) }),
        typeof(GameObject), nameof(Postfix), "ZNetScene.CreateObject(ZDO)", "pieces the game loads");
      Patch(harmony, HarmonyLib.AccessTools.Method(typeof(LocationProxy), "SpawnLocation", Type.EmptyTypes),
        typeof(bool), nameof(LocationPostfix), "LocationProxy.SpawnLocation()", "locations the game makes");
    }
    static void Patch(HarmonyLib.Harmony harmony, System.Reflection.MethodInfo target, Type returns,
      string postfix, string name, string what) {
      // A missing target or changed return type only logs a warning, and later pieces then stay
      // visible.
      if (target == null || target.ReturnType != returns) {
        FarLandsPlugin.Log.LogWarning($"{name} is not there: {what} in the far buildings' zones show with them.");
        return;
      }
      try {
        harmony.Patch(target, postfix: new HarmonyLib.HarmonyMethod(typeof(InstanceCreated), postfix));
      } catch (Exception ex) {
        FarLandsPlugin.Log.LogWarning($"{name} could not be patched ({ex.Message}): {what} in the far buildings' zones show with them.");
      }
    }

    // Set by the hider for as long as it is alive, null otherwise.
    internal static PieceHider Hider;

    static void Postfix(ZDO zdo, GameObject __result) {
      // CreateObject can return null, and nothing is done without a hider.
      if (__result == null || Hider == null) return;
      Created(zdo, __result);
    }

    static void LocationPostfix(LocationProxy __instance, bool __result) {
      // Only locations that SpawnLocation reports spawned are passed on.
      if (__result && Hider != null) Created(__instance);
    }

    static void Created(Component instance) {
      // Instances without a ZNetView or ZDO are skipped.
      var view = instance.GetComponent<ZNetView>();
      var zdo = view != null ? view.GetZDO() : null;
      if (zdo != null) Created(zdo, instance.gameObject);
    }

    static void Created(ZDO zdo, GameObject instance) {
      // A failure unsets the hider, so every later creation is ignored rather than failing again.
      try { Hider.Created(zdo, instance); } catch (Exception ex) {
        FarLandsPlugin.Log.LogError($"Hiding a new piece failed, new pieces are no longer hidden: {ex}");
        Hider = null;
      }
    }
  }
}
