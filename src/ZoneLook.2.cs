/*
 * Swaps the material of loaded terrain zones that reach past the fade distance for a copy using
 * the mod's terrain shader, during the main camera's render only. Camera.onPreCull applies the
 * swap and onPostRender restores the game's materials. A camera that starts inside that render
 * gets the game's materials until it finishes, and then the swap is applied again. New copies are
 * made at most four per frame, one zone's copy is refreshed per frame, and a copy is rebuilt when
 * the game assigns a new material. Any exception restores the game's materials and stops swapping
 * for good.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;


namespace FarLands
{
    /// <summary>
    /// The loaded zones' land past the terrain fade, drawn with the mod's own terrain shader.
    /// </summary>
    internal sealed class ZoneLook : IDisposable
    {
        /// <summary>
        /// Set globally on each swap to 0, 1 or 2 from the ZoneLookExact and ZoneLookMark switches.
        /// </summary>
        private static readonly int ExactId = Shader.PropertyToID("_FL_Exact");
        private readonly Shader _shader;
        /// <summary>
        /// The source material's float array under this name is carried over by hand in Copy, and
        /// only when it holds exactly four values.
        /// </summary>
        private static readonly int DepthId = Shader.PropertyToID("_depth");

        /// <summary>The distance past which a zone's land is drawn with the mod's shader.</summary>
        private const float FadeStart = 200f;

        private const float TessellationEnd = 50f;

        /// <summary>The material copies made per frame at most.</summary>
        private const int CopiesPerFrame = 4;
        /// <summary>
        /// One per heightmap: its renderer, the material last seen from the game, and the copy
        /// built from it.
        /// </summary>
        private sealed class Zone
        {
            public Heightmap Heightmap;
            public MeshRenderer Renderer;

            /// <summary>The material the game last gave this renderer.</summary>
            public Material Source;

            /// <summary>This zone's copy of <see cref="Source"/> with the mod's shader.</summary>
            public Material Own;
        }

        private readonly Dictionary<Heightmap, Zone> _zones =
            new Dictionary<Heightmap, Zone>();
        /// <summary>
        /// The same zones as the dictionary, in a list that SyncNext walks one entry per frame.
        /// </summary>
        private readonly List<Zone> _order = new List<Zone>();
        /// <summary>
        /// Zones swapped in the current render; their entries are kept across an interruption so
        /// Reapply can restore them.
        /// </summary>
        private readonly List<Zone> _swapped = new List<Zone>();
        private readonly List<float> _depths = new List<float>(4);

        /// <summary>Why swapping stopped; once set, nothing is swapped again.</summary>
        public Exception Failure { get; private set; }
        /// <summary>
        /// The camera whose render has the swap applied; null outside that render.
        /// </summary>
        private Camera _rendering;
        /// <summary>
        /// The camera whose swap was undone for a nested camera; _nested counts nested post-renders
        /// still to come before the swap returns.
        /// </summary>
        private Camera _interrupted;
        private int _nested;
        private int _nextSync;

        /// <summary>Unsubscribes from the camera events and destroys the material copies.</summary>
        public void Dispose()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            _interrupted = null;
            // The game's materials go back first, so no renderer is left pointing at a copy about
            // to be destroyed.
            Restore(false);
            foreach (Zone zone in _zones.Values)
            {
                if (zone.Own != null)
                {
                    UnityEngine.Object.Destroy(zone.Own);
                }
            }

            _zones.Clear();
            _order.Clear();
            FarLandsDiagnostics.ZoneLookZones = 0;
        }

        private ZoneLook(Shader shader)
        {
            _shader = shader;
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        public static ZoneLook TryCreate()
        {
            Shader shader = ShaderBundle.Load<Shader>(
                "Assets/Shaders/ZoneTerrain.shader");
            // Without a loadable, supported shader no instance is made, and the game's own fade
            // stays in place.
            string absence = shader == null ? "the shader is not in the bundle"
                : !shader.isSupported ? "the shader is not supported" : null;
            if (absence != null)
            {
                FarLandsPlugin.Log.LogWarning(
                    "The loaded zones' land keeps the game's fade past " + FadeStart.ToString("F0") + " m: " + absence + ".");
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
                if (_rendering != null && cam != _rendering)
                {
                    // Another camera renders inside this one's render: the game's materials are
                    // back until it is done, then the swap is applied again.
                    _interrupted = _rendering;
                    Restore(keep: true);
                    _rendering = null;
                    _nested = 1;
                    return;
                }

                // While interrupted, pre-culls of other cameras only deepen the count; the
                // interrupted camera itself falls through.
                if (_interrupted != null && cam != _interrupted)
                {
                    _nested++;                  // a camera nested inside the interruption
                    return;
                }

                // Only the main camera gets the swap.
                if (cam != Camera.main)
                {
                    return;
                }

                Stopwatch clock = Stopwatch.StartNew();
                // A fresh main pre-cull drops any leftover interruption and the previous render's
                // swap.
                _interrupted = null;
                Restore(keep: false);
                Swap(cam);
                FarLandsDiagnostics.ZoneLookMsMax = Math.Max(
                    FarLandsDiagnostics.ZoneLookMsMax, clock.Elapsed.TotalMilliseconds);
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
                // The swapping camera's own post-render puts the game's materials back.
                if (cam == _rendering)
                {
                    Restore(keep: false);
                }
                else if (_interrupted != null && cam != _interrupted && --_nested <= 0)
                {
                    // For example, main swaps, then a second camera pre-culls (nested 1) and
                    // post-renders (0), and main's swap returns through Reapply.
                    _rendering = _interrupted;
                    _interrupted = null;
                    Reapply();
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void Swap(Camera cam)
        {
            FarLandsDiagnostics.ZoneLookZones = 0;
            // The count is zeroed first, so it reads 0 whenever nothing is swapped.
            if (FarLandsDiagnostics.ZoneLookOff || cam.actualRenderingPath != RenderingPath.DeferredShading)
            {
                return;                                 // only the deferred path is swapped
            }

            // Runs before the loop, so one zone's copy is refreshed or one stale zone dropped each
            // swapped frame.
            SyncNext();
            bool exactAll = FarLandsDiagnostics.ZoneLookExact;
            Shader.SetGlobalFloat(ExactId, !exactAll ? 0f : FarLandsDiagnostics.ZoneLookMark ? 2f : 1f);
            Vector3 eye = cam.transform.position;
            int copies = CopiesPerFrame;
            foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
            {
                Zone zone = Get(heightmap);
                if (zone == null || !zone.Renderer.enabled
                    || !zone.Renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Bounds bounds = zone.Renderer.bounds;
                float farthest = Farthest(bounds, eye);
                // 2500 is 50 squared, compared against the nearest squared distance to the bounds.
                // Farthest measures to the far corner, so a zone is swapped once any part of it
                // passes 200 m. ZoneLookExact drops the fade test.
                if (bounds.SqrDistance(eye) < 2500f ||
                    (!exactAll && farthest < FadeStart))
                {
                    continue;                           // within 50 m, or short of the fade
                }

                if (!Ready(zone, ref copies))
                {
                    continue;
                }

                zone.Renderer.sharedMaterial = zone.Own;
                _swapped.Add(zone);
            }

            // Set even when no zone is swapped, so OnPostRender still restores and clears for this
            // camera.
            _rendering = cam;
            FarLandsDiagnostics.ZoneLookZones = _swapped.Count;
        }

        private void Reapply()
        {
            foreach (Zone zone in _swapped)
            {
                // Only renderers still holding the game's material are switched back; one the game
                // changed meanwhile is left alone.
                if (zone.Renderer != null && zone.Renderer.sharedMaterial == zone.Source)
                {
                    zone.Renderer.sharedMaterial = zone.Own;
                }
            }
        }

        private void Restore(bool keep)
        {
            foreach (Zone zone in _swapped)
            {
                // A renderer the game has given another material meanwhile keeps it.
                if (zone.Renderer != null && zone.Renderer.sharedMaterial == zone.Own)
                {
                    zone.Renderer.sharedMaterial = zone.Source;
                }
            }

            // keep retains the list so Reapply knows which zones to swap again.
            if (!keep)
            {
                _swapped.Clear();
            }

            _rendering = null;
        }

        private void Fail(Exception e)
        {
            Failure = e;
            _interrupted = null;
            Restore(keep: false);
            FarLandsDiagnostics.ZoneLookZones = 0;
        }

        private Zone Get(Heightmap h)
        {
            if (h == null)
            {
                return null;
            }

            if (!_zones.TryGetValue(h, out Zone zone))
            {
                // The renderer is looked up once; a heightmap without one stays cached but returns
                // null every time.
                _zones[h] = zone = new Zone { Heightmap = h, Renderer = h.GetComponent<MeshRenderer>() };
                _order.Add(zone);
            }

            return zone.Renderer != null ? zone : null;
        }

        private bool Ready(Zone zone, ref int copies)
        {
            Material current = zone.Renderer.sharedMaterial;
            // A material that is neither the source nor the copy means the game assigned a new
            // one, so a fresh copy is due. This includes a zone's first sight.
            if (current != zone.Source && current != zone.Own)
            {
                if (copies <= 0)
                {
                    return false;               // this frame's budget is spent: the next takes it
                }

                copies--;
                if (zone.Own != null)
                {
                    UnityEngine.Object.Destroy(zone.Own);
                }

                zone.Own = null;
                zone.Source = current;
                // Only materials on the game's Custom/Heightmap shader get a copy. Other materials
                // leave Own null, so the zone stays unswapped until its material changes again.
                if (current != null && current.shader != null && current.shader.name == "Custom/Heightmap")
                {
                    zone.Own = new Material(current)
                    {
                        shader = _shader,
                        name = "FarLands zone land",
                        hideFlags = HideFlags.HideAndDontSave              // never serialised, destroyed on the next copy
                    };
                    Copy(zone);
                }
            }

            return zone.Own != null;
        }

        /// <summary>Refreshes one zone's copy per frame, and drops zones whose heightmap is gone.</summary>
        private void SyncNext()
        {
            if (_order.Count == 0)
            {
                return;
            }

            if (_nextSync >= _order.Count)
            {
                _nextSync = 0;
            }

            Zone zone = _order[_nextSync];
            // Unity's equality check makes a destroyed heightmap compare equal to null, yet the
            // reference still works as the dictionary key for removal.
            if (zone.Heightmap == null)
            {
                if (zone.Own != null)
                {
                    UnityEngine.Object.Destroy(zone.Own);
                }

                _zones.Remove(zone.Heightmap);
                // The last zone moves into this slot and _nextSync stays put, so that zone is
                // handled next frame.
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

        /// <summary>Copies the source's properties, and its depth array, into the zone's own material.</summary>
        private void Copy(Zone zone)
        {
            zone.Own.CopyPropertiesFromMaterial(zone.Source);
            _depths.Clear();
            // The list is reused across calls to avoid allocating each frame.
            zone.Source.GetFloatArray(DepthId, _depths);
            if (_depths.Count == 4)
            {
                zone.Own.SetFloatArray(DepthId, _depths);
            }
        }

        private static float Farthest(Bounds b, Vector3 p)
        {
            // Per axis this takes the larger gap to either face, so the length is the distance to
            // the farthest corner. With the eye at the origin and bounds (100..300, 0..10,
            // -50..50), this gives (300,10,50), about 304 m.
            return Vector3.Max(b.max - p, p - b.min).magnitude;
        }
    }
}
