using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Math = System.Math;
using Object = UnityEngine.Object;
using Renderer = UnityEngine.Renderer;
using Shader = UnityEngine.Shader;

namespace FarLands;

/// <summary>
///     Switches off the renderers of the pieces in the wanted zones whose look the far mesh already shows, and switches
///     them back on once a zone is no longer wanted.
///     The work is spread over frames, within a time budget.
/// </summary>
internal sealed class PieceHider : IDisposable
{
    /// <summary>
    ///     The least time, in milliseconds, a step gives to putting renderers back.
    /// </summary>
    public const double RestoreMs = 0.2;

    /// <summary>
    ///     The most pieces one call of Made looks at, after the first one of a zone.
    /// </summary>
    public const int MadeLooks = 256;

    /// <summary>
    ///     Seconds without a newly made piece after which a zone's pieces count as made.
    /// </summary>
    public const float MadeLimit = 10f;

    /// <summary>
    ///     Lists the pieces of a zone.
    /// </summary>
    private readonly Action<Vector2s, List<ZDO>> _piecesOf;

    /// <summary>
    ///     Whether a piece is merged into the far mesh, so its renderers are hidden.
    /// </summary>
    private readonly Func<ZDO, bool> _merged;

    private readonly Dictionary<(int X, int Z), Zone> _zones = new();
    private readonly List<Zone> _list = new();
    private readonly List<Zone> _free = new();
    private readonly List<Renderer> _renderers = new();
    private readonly List<Renderer> _prefabRenderers = new();
    private readonly List<int> _indices = new();
    private readonly List<ZDO> _zdos = new();

    /// <summary>
    ///     Per prefab, which of its renderers are hidden, by their index among its renderers.
    /// </summary>
    private readonly Dictionary<int, Pick> _picks = new();

    /// <summary>
    ///     Per zone Made is asked of, its pieces and how many of them are made yet.
    ///     A zone is let go once a frame passes without Made being asked of it.
    /// </summary>
    private readonly Dictionary<(int X, int Z), Coming> _coming = new();

    private readonly List<Coming> _comingList = new();
    private readonly List<Coming> _comingFree = new();

    private readonly Stopwatch _clock = new();

    /// <summary>
    ///     The milliseconds the current step may take.
    /// </summary>
    private double _budget;

    public PieceHider(Action<Vector2s, List<ZDO>> piecesOf, Func<ZDO, bool> merged)
    {
        _piecesOf = piecesOf;
        _merged = merged;
        InstanceCreated.Install();
        InstanceCreated.Hider = this;
    }

    public int Hidden { get; private set; }

    /// <summary>
    ///     Counts the changes of the zones held.
    /// </summary>
    public int Version { get; private set; }

    public bool Holds(int zoneX, int zoneZ)
    {
        return _zones.ContainsKey((zoneX, zoneZ));
    }

    /// <summary>
    ///     Marks a zone as wanted in this frame, taking it if it is not held; a zone being restored is hidden again.
    /// </summary>
    public void Want(int zoneX, int zoneZ, int frame)
    {
        if (_zones.TryGetValue((zoneX, zoneZ), out var zone))
        {
            zone.WantFrame = frame;
            if (zone.Restoring)
            {
                zone.Restoring = false;
                zone.Walked = false;
                zone.Next = 0;
            }

            return;
        }

        Take((zoneX, zoneZ), frame);
    }

    /// <summary>
    ///     Whether the pieces of a zone are all made yet.
    ///     The first call of a zone looks at all of its pieces, later ones at most <see cref="MadeLooks" /> of them; without
    ///     ZDOMan, or after <see cref="MadeLimit" /> seconds without progress, they count as made.
    /// </summary>
    public bool Made(int zoneX, int zoneZ, int frame)
    {
        var fresh = false;
        if (!_coming.TryGetValue((zoneX, zoneZ), out var pieces))
        {
            fresh = true;
            if (_comingFree.Count > 0)
            {
                pieces = _comingFree[_comingFree.Count - 1];
                _comingFree.RemoveAt(_comingFree.Count - 1);
            }
            else
            {
                pieces = new Coming();
            }

            pieces.X = zoneX;
            pieces.Z = zoneZ;
            pieces.Since = Time.unscaledTime;
            pieces.Cursor = pieces.Next = 0;
            _piecesOf(new Vector2s(zoneX, zoneZ), _zdos);
            foreach (var zdo in _zdos)
            {
                pieces.Pieces.Add(zdo.m_uid);
            }

            _zdos.Clear();
            _coming[(zoneX, zoneZ)] = pieces;
            _comingList.Add(pieces);
        }

        pieces.AskFrame = frame;
        if (pieces.Next >= pieces.Pieces.Count)
        {
            return true;
        }

        var zdoman = ZDOMan.instance;
        if (zdoman == null || Time.unscaledTime - pieces.Since >= MadeLimit)
        {
            // Without ZDOMan, or after too long without progress, the zone counts as made.
            pieces.Next = pieces.Pieces.Count;
            return true;
        }

        var done = pieces.Next;
        var looks = fresh ? pieces.Pieces.Count : Math.Min(MadeLooks, pieces.Pieces.Count - pieces.Next);
        var cursor = Math.Max(pieces.Cursor, pieces.Next);
        for (; looks > 0 && pieces.Next < pieces.Pieces.Count; looks--)
        {
            if (cursor >= pieces.Pieces.Count)
            {
                cursor = pieces.Next;
            }

            // A piece whose ZDO is there but not created yet is still coming.
            var zdo = zdoman.GetZDO(pieces.Pieces[cursor]);
            if (zdo != null && !zdo.Created)
            {
                cursor++;
                continue;
            }

            // A made piece, or one that is gone, is swapped to the end of the made ones at the front.
            (pieces.Pieces[cursor], pieces.Pieces[pieces.Next]) = (pieces.Pieces[pieces.Next], pieces.Pieces[cursor]);
            pieces.Next++;
            cursor = Math.Max(cursor + 1, pieces.Next);
        }

        pieces.Cursor = cursor;
        if (pieces.Next > done)
        {
            pieces.Since = Time.unscaledTime;
        }

        return pieces.Next >= pieces.Pieces.Count;
    }

    /// <summary>
    ///     Lets go of the zones Made was not asked of in this frame.
    /// </summary>
    private void ForgetComing(int frame)
    {
        for (var i = _comingList.Count - 1; i >= 0; i--)
        {
            var pieces = _comingList[i];
            if (pieces.AskFrame == frame)
            {
                continue;
            }

            _comingList[i] = _comingList[_comingList.Count - 1];
            _comingList.RemoveAt(_comingList.Count - 1);
            _coming.Remove((pieces.X, pieces.Z));
            pieces.Pieces.Clear();
            _comingFree.Add(pieces);
        }
    }

    /// <summary>
    ///     Restores the zones not wanted in this frame, then hides the pieces of the wanted ones, for as long as the budget
    ///     of the frame allows.
    /// </summary>
    public void Step(int frame, double budgetMs)
    {
        ForgetComing(frame);
        if (!AnyWork(frame))
        {
            return;
        }

        _clock.Restart();
        _budget = Math.Max(budgetMs, RestoreMs);
        for (var i = _list.Count - 1; i >= 0; i--)
        {
            var zone = _list[i];
            if (zone.WantFrame == frame)
            {
                continue;
            }

            if (!zone.Restoring)
            {
                zone.Restoring = true;
                zone.Pieces.Clear();
                zone.Walked = false;
                zone.Next = 0;
            }

            if (!RestoreSome(zone))
            {
                return;
            }

            Drop(i);
        }

        _budget = budgetMs;
        foreach (var zone in _list)
        {
            if (!zone.Restoring && !zone.HidingDone && !HideSome(zone))
            {
                return;
            }
        }
    }

    /// <summary>
    ///     Whether any zone has to be restored or has pieces left to hide.
    /// </summary>
    private bool AnyWork(int frame)
    {
        foreach (var zone in _list)
        {
            if (zone.WantFrame != frame || zone.Restoring || !zone.HidingDone)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Puts the renderers of a zone back at once and lets go of it.
    /// </summary>
    public void Restore(int zoneX, int zoneZ)
    {
        if (!_zones.TryGetValue((zoneX, zoneZ), out var zone))
        {
            return;
        }

        _budget = double.PositiveInfinity;
        RestoreSome(zone);
        Drop(_list.IndexOf(zone));
    }

    public void RestoreAll()
    {
        _budget = double.PositiveInfinity;
        for (var i = _list.Count - 1; i >= 0; i--)
        {
            RestoreSome(_list[i]);
            Drop(i);
        }

        foreach (var pieces in _comingList)
        {
            pieces.Pieces.Clear();
        }

        _comingList.Clear();
        _coming.Clear();
    }

    public void Dispose()
    {
        RestoreAll();
        if (InstanceCreated.Hider == this)
        {
            InstanceCreated.Hider = null;
        }
    }

    /// <summary>
    ///     Hides the renderers of an instance the game just created, if its piece is merged and its zone is held and not
    ///     being restored.
    /// </summary>
    internal void Created(ZDO zdo, GameObject instance)
    {
        if (_list.Count == 0)
        {
            return;
        }

        var at = ZoneSystem.GetZone(zdo.GetPosition());
        if (!_zones.TryGetValue((at.x, at.y), out var zone) || zone.Restoring || !_merged(zdo))
        {
            return;
        }

        HideInstance(zdo.GetPrefab(), instance, zone);
    }

    private bool OutOfTime()
    {
        return _clock.Elapsed.TotalMilliseconds >= _budget;
    }

    private Zone Take((int X, int Z) key, int frame)
    {
        Version++;
        Zone zone;
        if (_free.Count > 0)
        {
            zone = _free[_free.Count - 1];
            _free.RemoveAt(_free.Count - 1);
        }
        else
        {
            zone = new Zone();
        }

        zone.X = key.X;
        zone.Z = key.Z;
        zone.WantFrame = frame;
        zone.Walked = zone.Restoring = false;
        zone.Next = 0;
        _zones[key] = zone;
        _list.Add(zone);
        return zone;
    }

    private void Drop(int index)
    {
        Version++;
        var zone = _list[index];
        _list.RemoveAt(index);
        _zones.Remove((zone.X, zone.Z));
        zone.Pieces.Clear();
        zone.Off.Clear();
        _free.Add(zone);
    }

    /// <summary>
    ///     Walks the pieces of a zone and hides the renderers of those that have an instance, for as long as the time lasts.
    /// </summary>
    private bool HideSome(Zone zone)
    {
        if (OutOfTime())
        {
            return false;
        }

        if (!zone.Walked)
        {
            // The list Made built in this frame is reused; otherwise the zone's pieces are listed.
            if (_coming.TryGetValue((zone.X, zone.Z), out var pieces) && pieces.AskFrame == Time.frameCount)
            {
                zone.Pieces.AddRange(pieces.Pieces);
            }
            else
            {
                _piecesOf(new Vector2s(zone.X, zone.Z), _zdos);
                foreach (var zdo in _zdos)
                {
                    zone.Pieces.Add(zdo.m_uid);
                }

                _zdos.Clear();
            }

            zone.Walked = true;
            zone.Next = 0;
        }

        var build = ZNetScene.instance;
        var zdoman = ZDOMan.instance;
        if (build == null || zdoman == null)
        {
            zone.Next = zone.Pieces.Count;
            return true;
        }

        while (zone.Next < zone.Pieces.Count)
        {
            if (OutOfTime())
            {
                return false;
            }

            var zdo = zdoman.GetZDO(zone.Pieces[zone.Next++]);
            if (zdo == null)
            {
                continue;
            }

            // A piece without an instance has nothing to hide yet: Created hides it once it is made.
            var instance = build.FindInstance(zdo);
            if (instance == null)
            {
                continue;
            }

            HideInstance(zdo.GetPrefab(), instance.gameObject, zone);
        }

        return true;
    }

    /// <summary>
    ///     Puts back the renderers hidden in the zone, for as long as the time lasts.
    /// </summary>
    private bool RestoreSome(Zone zone)
    {
        while (zone.Off.Count > 0)
        {
            if (OutOfTime())
            {
                return false;
            }

            var last = zone.Off.Count - 1;
            var renderer = zone.Off[last];
            zone.Off.RemoveAt(last);
            Hidden--;
            if (renderer != null)
            {
                renderer.forceRenderingOff = false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Switches off the renderers of an instance: by the pick of its prefab when the instance has as many renderers as
    ///     the prefab, otherwise by looking at each of its renderers.
    /// </summary>
    private void HideInstance(int prefab, GameObject instance, Zone zone)
    {
        var pick = PickOf(prefab);
        instance.GetComponentsInChildren(true, _renderers);
        if (pick != null && pick.Count == _renderers.Count)
        {
            foreach (var i in pick.Off)
            {
                SwitchOff(_renderers[i], zone);
            }
        }
        else
        {
            foreach (var renderer in _renderers)
            {
                if (Hides(renderer))
                {
                    SwitchOff(renderer, zone);
                }
            }
        }

        _renderers.Clear();
    }

    private void SwitchOff(Renderer renderer, Zone zone)
    {
        if (renderer.forceRenderingOff)
        {
            return;
        }

        renderer.forceRenderingOff = true;
        zone.Off.Add(renderer);
        Hidden++;
    }

    /// <summary>
    ///     Which of a prefab's renderers are hidden, found once per prefab; null when the prefab is not known.
    /// </summary>
    private Pick PickOf(int prefab)
    {
        if (_picks.TryGetValue(prefab, out var pick))
        {
            return pick;
        }

        var game = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (game == null)
        {
            return null;
        }

        game.GetComponentsInChildren(true, _prefabRenderers);
        for (var i = 0; i < _prefabRenderers.Count; i++)
        {
            if (Hides(_prefabRenderers[i]))
            {
                _indices.Add(i);
            }
        }

        pick = new Pick { Count = _prefabRenderers.Count, Off = _indices.ToArray() };
        _indices.Clear();
        _prefabRenderers.Clear();
        return _picks[prefab] = pick;
    }

    /// <summary>
    ///     Whether a renderer is hidden: a mesh or skinned mesh renderer that draws no transparent material.
    /// </summary>
    internal static bool Hides(Renderer r)
    {
        return r is MeshRenderer or SkinnedMeshRenderer && !Transparent(r);
    }

    /// <summary>
    ///     The shared materials of the renderer being looked at.
    /// </summary>
    private static readonly List<Material> s_materials = new();

    private static bool Transparent(Renderer r)
    {
        r.GetSharedMaterials(s_materials);
        var see = false;
        foreach (var material in s_materials)
        {
            if (material != null && material.renderQueue >= 3000)
            {
                see = true;
                break;
            }
        }

        s_materials.Clear();
        return see;
    }

    private sealed class Pick
    {
        public int Count;
        public int[] Off;
    }

    private sealed class Zone
    {
        public int X;
        public int Z;
        public int WantFrame;
        public bool Walked;
        public bool Restoring;
        public int Next;
        public readonly List<ZDOID> Pieces = new();
        public readonly List<Renderer> Off = new();
        public bool HidingDone => Walked && Next >= Pieces.Count;
    }

    /// <summary>
    ///     The pieces of a zone Made is asked of, and how many of them are made.
    /// </summary>
    private sealed class Coming
    {
        public int X;
        public int Z;
        public int AskFrame;
        public float Since;
        public int Next;
        public int Cursor;
        public readonly List<ZDOID> Pieces = new();
    }
}

/// <summary>
///     Patches ZNetScene.CreateObject, so the hider learns of every instance the game creates.
/// </summary>
internal static class InstanceCreated
{
    private static bool _installed;

    internal static PieceHider Hider;

    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        var method = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
        if (method == null || method.ReturnType != typeof(GameObject))
        {
            FarLandsPlugin.Log.LogWarning(
                "ZNetScene.CreateObject(ZDO) is not there: pieces the game loads in the far buildings' zones show with them.");
            return;
        }

        try
        {
            new Harmony("ru.renvitia.farlands.pieces").Patch(method,
                postfix: new HarmonyMethod(typeof(InstanceCreated), nameof(Postfix)));
        }
        catch (Exception e)
        {
            FarLandsPlugin.Log.LogWarning(
                $"ZNetScene.CreateObject could not be patched ({e.Message}): pieces the game loads in the far buildings' zones show with them.");
        }
    }

    private static void Postfix(ZDO zdo, GameObject __result)
    {
        if (__result == null || Hider == null)
        {
            return;
        }

        try
        {
            Hider.Created(zdo, __result);
        }
        catch (Exception e)
        {
            FarLandsPlugin.Log.LogError($"Hiding a new piece failed, new pieces are no longer hidden: {e}");
            Hider = null;
        }
    }
}
