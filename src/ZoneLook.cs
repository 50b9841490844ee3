/*
 * Swaps each loaded zone's terrain renderer to a private copy of its heightmap material, drawn
 * with a bundled shader, for the span of the main camera's render, and puts the game's material
 * back when that render ends. OnPreCull applies the swap and OnPostRender undoes it; a camera
 * rendering inside that render gets the game's materials and the swap returns when it finishes.
 * Copies are made lazily in Ready, a few per frame, and SyncNext refreshes one known zone per
 * frame so copies follow the game's material. An exception is stored in Failure, after which both
 * handlers do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// The loaded zones' land, drawn with an own copy of its material so it keeps its look
    /// past the game's fade.
    /// </summary>
    internal sealed class ZoneLook : IDisposable
    {
        /// <summary>
        /// Zones whose farthest point is nearer than this are not swapped.
        /// </summary>
        private const float FadeStart = 200f;
        /// <summary>
        /// Zones whose bounds come within this distance of the camera are not swapped.
        /// </summary>
        private const float TessellationEnd = 50f;
        /// <summary>
        /// New copies allowed per Swap; further zones wait for later frames.
        /// </summary>
        private const int CopiesPerFrame = 4;

        private readonly Shader _shader;

        // The camera whose render currently has the swap applied.
        private Camera _rendering;

        // A render nested inside the one being swapped ends first: the swap is taken back for
        // it and applied again at its end.
        private Camera _interrupted;
        /// <summary>
        /// Counts renders begun under the interrupted camera; the swap is reapplied when it falls
        /// back to zero.
        /// </summary>
        private int _nested;

        public Exception Failure { get; private set; }

        /// <summary>
        /// One Zone per heightmap seen; _order holds the same zones for round-robin refreshing.
        /// </summary>
        private readonly Dictionary<Heightmap, Zone> _zones = new();
        private readonly List<Zone> _order = new();
        /// <summary>
        /// Zones given their own material in the current render; Restore and Reapply walk this
        /// list.
        /// </summary>
        private readonly List<Zone> _swapped = new();
        private readonly List<float> _depths = new(4); // the size the game writes
        /// <summary>
        /// Index into _order of the zone SyncNext refreshes next.
        /// </summary>
        private int _nextSync;

        private static readonly int DepthId = Shader.PropertyToID("_depth");

        private ZoneLook(Shader shader)
        {
            _shader = shader;
            // Both handlers stay subscribed until Dispose.
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        /// <summary>
        /// Null when the look cannot be built on this game.
        /// </summary>
        public static ZoneLook TryCreate()
        {
            var shader = ShaderBundle.Load<Shader>("Assets/Shaders/ZoneTerrain.shader");
            // A missing shader is reported before an unsupported one; either way TryCreate returns
            // null and no handlers are hooked.
            string degraded = shader == null ? "the shader is not in the bundle"
                : !shader.isSupported ? "the shader is not supported"
                : null;

            if (degraded != null)
            {
                FarLandsPlugin.Log.LogWarning(
                    "The loaded zones' land keeps the game's fade past 200 m: " + degraded + ".");
                return null;
            }

            return new ZoneLook(shader);
        }

        private void OnPreCull(Camera cam)
        {
            if (cam == null || Failure != null)
            {
                return;
            }

            try
            {
                // A different camera arriving while a swap is applied starts a nested render.
                if (_rendering != null && cam != _rendering)
                {
                    // Another camera renders inside the swapped one: the outer camera is
                    // remembered before the swap is taken back for it, as Restore clears it.
                    _interrupted = _rendering;
                    Restore(keep: true);

                    // The count starts at 1 for this camera.
                    _rendering = null;
                    _nested = 1;
                    return;
                }

                // Further cameras inside the interrupted render only deepen the count; none of
                // them is swapped.
                if (_interrupted != null && cam != _interrupted)
                {
                    _nested++;
                    return;
                }

                // Only Camera.main is ever swapped.
                if (cam != Camera.main)
                {
                    return;
                }

                _interrupted = null;

                // Any leftover swap is undone first, so a render that never reached OnPostRender
                // does not leave materials swapped into the next.
                Restore(keep: false);
                Swap(cam);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void OnPostRender(Camera cam)
        {
            if (cam == null || Failure != null)
            {
                return;
            }

            try
            {
                // The swapped camera finished: the game's materials go back and the list is
                // cleared.
                if (cam == _rendering)
                {
                    Restore(keep: false);
                }
                else if (_interrupted != null && cam != _interrupted)
                {
                    // The nested render ended: the outer one continues with the swap applied again.
                    if (--_nested <= 0)
                    {
                        // _rendering is set again so the outer camera's own OnPostRender restores
                        // the materials.
                        _rendering = _interrupted;
                        _interrupted = null;
                        Reapply();
                    }
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void Swap(Camera cam)
        {
            // On any path but deferred shading nothing is swapped and _rendering stays null, so
            // OnPostRender ignores this camera.
            if (cam.actualRenderingPath != RenderingPath.DeferredShading)
            {
                return;
            }

            // Keeps one known zone's copy current each frame.
            SyncNext();

            var eye = cam.transform.position;
            int copies = CopiesPerFrame;
            foreach (var heightmap in Heightmap.GetAllHeightmaps())
            {
                var zone = Get(heightmap);
                if (zone is null || !zone.Renderer.enabled || !zone.Renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var bounds = zone.Renderer.bounds;
                // Distance from the eye to the farthest corner of the bounds.
                float far = Farthest(bounds, eye);

                // Swapped only when all of the zone is at least 50 m away and part of it reaches
                // 200 m: bounds spanning 60 to 250 m qualify, 60 to 150 m do not; Ready comes last
                // so copies are spent only on qualifying zones.
                if (bounds.SqrDistance(eye) >= TessellationEnd * TessellationEnd && far >= FadeStart
                    && Ready(zone, ref copies))
                {
                    zone.Renderer.sharedMaterial = zone.Own;
                    _swapped.Add(zone);
                }
            }

            // Set even when no zone qualified, so nesting and restore track this camera.
            _rendering = cam;
        }

        private void Reapply()
        {
            foreach (var zone in _swapped)
            {
                // Reapplied only where the renderer still shows the material it was swapped from;
                // one changed in between is left alone.
                if (zone.Renderer != null && zone.Renderer.sharedMaterial == zone.Source)
                {
                    zone.Renderer.sharedMaterial = zone.Own;
                }
            }
        }

        private void Restore(bool keep)
        {
            // Gives every swapped renderer its own material back.
            foreach (var zone in _swapped)
            {
                // A renderer whose material changed since the swap keeps the new one.
                if (zone.Renderer != null && zone.Renderer.sharedMaterial == zone.Own)
                {
                    zone.Renderer.sharedMaterial = zone.Source;
                }
            }

            // With keep, the list survives so Reapply can find the same zones after a nested
            // render.
            if (!keep)
            {
                _swapped.Clear();
            }

            _rendering = null;
        }

        private void Fail(Exception e)
        {
            Failure = e;
            // Nothing renders again on a look that failed.
            _interrupted = null;
            Restore(keep: false); // including the swapped list: nothing renders again to change it
        }

        private Zone Get(Heightmap h)
        {
            if (h == null)
            {
                return null;
            }

            // A Zone is made for each new heightmap even without a MeshRenderer; such a zone stays
            // in both collections but is never returned.
            if (!_zones.TryGetValue(h, out var zone))
            {
                _zones[h] = zone = new Zone { Heightmap = h, Renderer = h.GetComponent<MeshRenderer>() };
                _order.Add(zone);
            }

            return zone.Renderer != null ? zone : null;
        }

        /// <summary>
        /// Whether this zone has its own material to be drawn with. Built lazily, inside the
        /// frame's copy allowance, whenever the renderer's material changes.
        /// </summary>
        private bool Ready(Zone zone, ref int copies)
        {
            var source = zone.Renderer.sharedMaterial;
            // A material that is neither the one last copied nor the copy itself means the game
            // changed it; a renderer currently showing Own counts as unchanged.
            if (source != zone.Source && source != zone.Own)
            {
                if (copies <= 0)
                {
                    return false; // the swap waits
                }

                copies--;
                if (zone.Own != null)
                {
                    // The old copy is destroyed before its replacement is made.
                    UnityEngine.Object.Destroy(zone.Own);
                }

                // Own is reset first, so a material that is not the game's heightmap leaves no
                // copy and Ready returns false until the material changes again.
                zone.Own = null;
                zone.Source = source;

                // Only the game's own heightmap material is copied.
                if (source != null && source.shader != null && source.shader.name == "Custom/Heightmap")
                {
                    zone.Own = new Material(source) {
                        shader = _shader,
                        name = "FarLands zone land",
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    Copy(zone);
                }
            }

            return zone.Own != null;
        }

        /// <summary>
        /// Copies one known zone's material again, in turn; a zone whose heightmap is gone is
        /// forgotten instead.
        /// </summary>
        private void SyncNext()
        {
            if (_order.Count == 0)
            {
                return;
            }

            // Wraps to the start, also when removals shrank the list under the index.
            if (_nextSync >= _order.Count)
            {
                _nextSync = 0;
            }

            var zone = _order[_nextSync];
            // Unity's overloaded equality makes a destroyed heightmap compare equal to null.
            if (zone.Heightmap == null)
            {
                if (zone.Own != null)
                {
                    UnityEngine.Object.Destroy(zone.Own);
                }

                _zones.Remove(zone.Heightmap);
                // The last zone moves into this slot and _nextSync is not advanced, so that zone
                // is refreshed next.
                _order[_nextSync] = _order[_order.Count - 1];
                _order.RemoveAt(_order.Count - 1);
                return;
            }

            if (zone.Own != null)
            {
                Copy(zone);
            }

            _nextSync++;
        }

        /// <summary>
        /// Keeps the zone's own material equal to the game's.
        /// </summary>
        private void Copy(Zone zone)
        {
            // The shader is not part of the copied properties, so Own keeps the bundled shader.
            zone.Own.CopyPropertiesFromMaterial(zone.Source);

            // Depth is a per-heightmap float array; 4 floats are what the game writes.
            _depths.Clear();
            zone.Source.GetFloatArray(DepthId, _depths);

            // Any other count leaves Own's previous _depth in place.
            if (_depths.Count == 4)
            {
                zone.Own.SetFloatArray(DepthId, _depths);
            }
        }

        private static float Farthest(Bounds b, Vector3 p)
        {
            // Per axis it takes the larger distance to either face: a box from (0,0,0) to
            // (10,10,10) seen from (2,0,0) gives (8,10,10), length about 16.2.
            return Vector3.Max(b.max - p, p - b.min).magnitude;
        }



        public void Dispose()
        {
            // Handlers come off first, so no render reaches this object during teardown.
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            _interrupted = null;

            Restore(keep: false); // including the swapped list: nothing restores after this
            foreach (var zone in _zones.Values)
            {
                if (zone.Own != null)
                {
                    UnityEngine.Object.Destroy(zone.Own);
                }
            }

            _zones.Clear();
            _order.Clear();
        }

        private sealed class Zone
        {
            public Heightmap Heightmap;
            public MeshRenderer Renderer;
            /// <summary>
            /// The game material the copy was last made from.
            /// </summary>
            public Material Source;
            /// <summary>
            /// The copy drawn in the swap, or null while there is none.
            /// </summary>
            public Material Own;
        }
    }
}
