/*
 * Keeps a registry of land changes that extensions add and remove, plus a set of zone feeds that
 * consumers follow. Writers take the Gate lock and replace the whole s_all or s_feeds array. The
 * read paths (Delta, Paint, Print, Cleared, ClearedPrint) take the current array once and loop
 * over it without locking. A change whose delegate throws is dropped through Fail and reported to
 * Warn, so later reads no longer call it. ZoneChanged pushes a zone into every feed, and each
 * consumer drains its own feed with Take.
 */
using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// The interface through which an extension's changes reach the far land, and through which the
    /// mod reports which zones changed. The signatures below are a contract other assemblies call:
    /// change them, and those callers stop reaching this.
    /// </summary>
    public static class FarLandsLand
    {
        /// <summary>The extension's contract version.</summary>
        public const int ApiVersion = 1;

        /// <summary>At most this many distinct zones are taken per frame.</summary>
        internal const int ChangedPerFrame = 256;

        /// <summary>
        /// Guards every write to s_all, s_version and s_feeds, and every feed's queue and set.
        /// ZoneFeed.Take locks this same object, so taking and adding never interleave.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>One extension's change to the land.</summary>
        sealed class Change
        {
            public string Owner;
            /// <summary>
            /// Only Print is required by Add. Delta, Paint and Cleared may be null, and the
            /// matching read path then skips them.
            /// </summary>
            public Func<float, float, float, float> Delta;
            public Func<float, float, float, uint, uint> Paint;
            public Func<float, float, float, float, float, uint> Print;
            public Func<float, float, bool> Cleared;
        }

        /// <summary>
        /// Swapped for a fresh array on every change, so readers iterate one without taking the lock.
        /// Safe as long as the elements stay immutable, or are only replaced wholesale.
        /// </summary>
        static volatile Change[] s_all = new Change[0];

        /// <summary>
        /// Incremented only under Gate. It is volatile so Version returns the latest count to any
        /// thread.
        /// </summary>
        static volatile int s_version;

        /// <summary>Bumps on every change.</summary>
        internal static int Version { get { return s_version; } }

        /// <summary>
        /// Adds a change to the land: <c>delta</c> is a height offset, <c>paint</c> changes the land
        /// bits, <c>print</c> returns a tile's part of the marks, and <c>cleared</c> reports a
        /// cleared point.
        /// </summary>
        /// <returns>A handle for <see cref="Remove"/>.</returns>
        public static object Add(string owner,
                                 Func<float, float, float, float> delta,
                                 Func<float, float, float, uint, uint> paint,
                                 Func<float, float, float, float, float, uint> print,
                                 Func<float, float, bool> cleared)
        {
            // Print and ClearedPrint call Print on every change without a null check, so it is the
            // one required delegate.
            if (print == null) throw new ArgumentNullException("print");
            // A null owner becomes "?", so Fail's warning always names someone.
            var change = new Change { Owner = owner ?? "?", Delta = delta, Paint = paint, Print = print, Cleared = cleared };
            lock (Gate)
            {
                // Copy-on-write: a reader still looping over the old array keeps a consistent
                // snapshot. The new change is appended last, so it runs after all earlier ones in
                // Paint's chain and in Print's hash.
                var next = new Change[s_all.Length + 1];
                Array.Copy(s_all, next, s_all.Length);
                next[s_all.Length] = change;
                s_all = next;
                s_version++;
            }
            // The Change object itself is the handle, and Remove finds it by reference.
            return change;
        }

        /// <summary>Takes a change back out.</summary>
        public static void Remove(object handle)
        {
            lock (Gate)
            {
                // A handle that is null, not a Change or already removed gives -1 and nothing
                // happens, so removing twice is harmless.
                int i = Array.IndexOf(s_all, handle as Change);
                if (i < 0) return;
                var next = new Change[s_all.Length - 1];
                Array.Copy(s_all, 0, next, 0, i);
                // Shifts the elements after i down by one. Example: removing index 1 of four
                // copies index 0, then copies indexes 2 and 3 into slots 1 and 2.
                Array.Copy(s_all, i + 1, next, i, next.Length - i);
                s_all = next;
                s_version++;
            }
        }

        /// <summary>Reports a changed zone to every feed.</summary>
        public static void ZoneChanged(int zoneX, int zoneZ)
        {
            // Runs under Gate because ZoneFeed.Add changes the feed's queue and set, which Take
            // also changes under Gate.
            lock (Gate)
                foreach (var feed in s_feeds)
                {
                    feed.Add((zoneX, zoneZ));
                }
        }

        /// <summary>Whether the player's edits hold this zone.</summary>
        public static bool PlayerEdited(int zoneX, int zoneZ)
        {
            // With no edit map loaded, no zone counts as edited.
            return Edits?.HasZone(zoneX, zoneZ) ?? false;
        }

        /// <summary>The player's far-land edits; <c>null</c> without them.</summary>
        internal static volatile EditMap Edits;

        /// <summary>Where failures of a change are reported.</summary>
        internal static Action<string> Warn;

        /// <summary>
        /// A changed zone adds itself to the end of this queue once, and the consumer takes the
        /// oldest ones. One feed per consumer, so two consumers cannot take each other's updates.
        /// </summary>
        internal sealed class ZoneFeed
        {
            /// <summary>
            /// The queue keeps arrival order, and the set mirrors its contents so a zone already
            /// waiting is not queued twice. Example: changes to (1,2), (3,4), (1,2) leave the queue
            /// as (1,2), (3,4).
            /// </summary>
            readonly Queue<(int, int)> _queue = new Queue<(int, int)>();
            readonly HashSet<(int, int)> _set = new HashSet<(int, int)>();

            internal void Add((int, int) zone)
            {
                if (_set.Add(zone)) _queue.Enqueue(zone);
            }

            /// <summary>The oldest updates, at most <paramref name="most"/> of them.</summary>
            public void Take(List<(int, int)> into, int most)
            {
                lock (Gate)
                {
                    // A most of zero or less takes nothing. The into list is appended to, not
                    // cleared.
                    for (int n = 0; n < most && _queue.Count > 0; n++)
                    {
                        var zone = _queue.Dequeue();
                        // Dropping the zone from the set lets a later ZoneChanged queue it again
                        // once it has been taken.
                        _set.Remove(zone);
                        into.Add(zone);
                    }
                }
            }
        }

        /// <summary>
        /// Replaced whole under Gate, like s_all.
        /// </summary>
        static ZoneFeed[] s_feeds = new ZoneFeed[0];

        internal static ZoneFeed Follow()
        {
            var feed = new ZoneFeed();
            lock (Gate)
            {
                var next = new ZoneFeed[s_feeds.Length + 1];
                Array.Copy(s_feeds, next, s_feeds.Length);
                next[s_feeds.Length] = feed;
                s_feeds = next;
            }
            return feed;
        }

        /// <summary>
        /// An unfollowed feed keeps any zones still queued but receives no new ones.
        /// </summary>
        internal static void Unfollow(ZoneFeed feed)
        {
            lock (Gate)
            {
                int i = Array.IndexOf(s_feeds, feed);
                if (i < 0) return;
                var next = new ZoneFeed[s_feeds.Length - 1];
                Array.Copy(s_feeds, 0, next, 0, i);
                Array.Copy(s_feeds, i + 1, next, i, next.Length - i);
                s_feeds = next;
            }
        }

        static void Fail(Change c, Exception e)
        {
            lock (Gate)
            {
                // Checked under the lock, so when several reads fail on the same change at once,
                // only the first removes it and warns.
                if (Array.IndexOf(s_all, c) < 0) return;
                // Remove takes Gate again; the lock is reentrant on the same thread.
                Remove(c);
            }
            // Warn is called outside the lock. With no handler set, the failure passes silently.
            Warn?.Invoke($"{c.Owner}'s change of the far land failed and is left out: {e}");
        }

        // The changes, read without the gate.

        internal static float Delta(float x, float z, float spacing)
        {
            // The volatile field is read once, so changes added or removed during the loop take
            // effect on the next call.
            var changes = s_all;
            float sum = 0f;
            foreach (var c in changes)
            {
                if (c.Delta == null) continue;
                // A throwing change adds nothing to this sum and is removed for later calls.
                try { sum += c.Delta(x, z, spacing); } catch (Exception e) { Fail(c, e); }
            }
            return sum;
        }

        internal static uint Paint(float x, float z, float spacing, uint mask)
        {
            foreach (var c in s_all)
            {
                if (c.Paint == null) continue;
                // Each change receives the mask as left by the changes before it, so add order
                // decides the outcome when two changes touch the same bits.
                try { mask = c.Paint(x, z, spacing, mask); } catch (Exception e) { Fail(c, e); }
            }
            return mask;
        }

        /// <summary>
        /// The changes in a tile: FNV over the nonzero bits, in add order, and the result is never
        /// zero once any change has marked the tile.
        /// </summary>
        internal static uint Print(uint edits, float minX, float minZ, float maxX, float maxZ, float spacing)
        {
            var changes = s_all;
            // With no change marking the tile, the result is edits unchanged, which may be zero.
            uint hash = edits;
            bool any = false;
            foreach (var c in changes)
            {
                uint bits;
                try { bits = c.Print(minX, minZ, maxX, maxZ, spacing); }
                catch (Exception e) { Fail(c, e); continue; }
                // A change that reports nothing leaves the hash alone, so an extension that never
                // touches this tile keeps the tile's print stable.
                if (bits == 0) continue;
                // The FNV seed is mixed with edits once, on the first marking change, so the print
                // still varies with the player's edits.
                if (!any) { hash = (2166136261u ^ edits) * 16777619u; any = true; }
                hash = (hash ^ bits) * 16777619u;
            }
            // Zero is reserved for no marks: a marked tile whose hash happens to be 0 reports 1
            // instead.
            return any && hash == 0 ? 1 : hash;
        }

        internal static bool Cleared(float x, float z)
        {
            foreach (var c in s_all)
            {
                if (c.Cleared == null) continue;
                // Stops at the first change that reports the point cleared; later changes are not
                // asked.
                try { if (c.Cleared(x, z)) return true; } catch (Exception e) { Fail(c, e); }
            }
            return false;
        }

        /// <summary>The part of the clearing changes in a tile's bounds; 0 if this tile has none.</summary>
        internal static uint ClearedPrint(float minX, float minZ, float maxX, float maxZ)
        {
            var changes = s_all;
            uint hash = 0x811C9DC5;
            bool any = false;
            foreach (var c in changes)
            {
                // Only changes that clear points count here, and their Print is called with
                // spacing 0.
                if (c.Cleared == null) continue;
                uint bits;
                try { bits = c.Print(minX, minZ, maxX, maxZ, 0f); }
                catch (Exception e) { Fail(c, e); continue; }
                if (bits == 0) continue;
                any = true;
                hash = (hash ^ bits) * 16777619u;
            }
            // Returns 0 when no clearing change marks the tile. A hash of 0 becomes 1, so a marked
            // tile never looks unmarked.
            return !any ? 0 : hash == 0 ? 1 : hash;
        }
    }
}
