using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FarLands {
    // A tile store's file name: seed, world generator version, game version, then the world's uid
    // as 16 hex digits, then what is stored unless it is the default kind.
    public static class TileStore {
        static readonly string[] Kinds = new[] { "forest", "buildings" };

        const string Extension = ".farlands";
        const string Aside = Extension + ".bad-";

        /// <summary>
        /// Characters in the game version other than letters, digits and dots become underscores,
        /// so the version cannot add path separators. The stem always ends in "-u" and 16 hex
        /// digits, which HasUid relies on.
        /// </summary>
        public static string FileName(int seed, int worldGenVersion, string gameVersion, long worldUid,
            string kind = "farlands") {
            var sb = new StringBuilder(string.Format("{0}-wg{1}-",
                seed, worldGenVersion));
            foreach (var c in gameVersion)
                sb.Append(char.IsLetterOrDigit(c) || c == '.' ? c : '_');
            sb.Append(UidSuffix(worldUid));
            if (kind != "farlands")
                sb.Append('.').Append(kind);
            return sb.Append(Extension).ToString();
        }

        // The world file: named by the world's uid and the kind alone, independent of the game version.
        public static string WorldFileName(long worldUid, string kind) {
            return string.Format("u{0:x16}.{1}{2}", worldUid, kind, Extension);
        }

        static string UidSuffix(long worldUid) {
            return string.Format("-u{0:x16}", worldUid);
        }

        // Whether the stem ends in "-u" and 16 hex digits.
        static bool HasUid(string stem) {
            if (stem.Length < 18 || stem[stem.Length - 18] != '-' || stem[stem.Length - 17] != 'u')
                return false;
            for (var i = stem.Length - 16; i < stem.Length; i++)
                if (!Uri.IsHexDigit(stem[i]))
                    return false;
            return true;
        }

        static string KindOf(string store) {
            foreach (var kind in Kinds)
                if (store.EndsWith("." + kind + Extension, StringComparison.Ordinal))
                    return kind;
            return "farlands";
        }

        // Opens the store, creating its folder, then deletes the stale files of the same world and
        // kind beside it. A store that fails to open drops its file handle on the way out.
        public static TileStore<T> Open<T>(string path, string identity, ITileCodec<T> codec,
            int seed, long worldUid, string kind) where T : class {
            // The store opens before pruning, so nothing is deleted when its constructor throws.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var store = new TileStore<T>(path, identity, codec);
            Prune(path, seed, worldUid, kind);
            return store;
        }

        // Deletes the stale files in the store's folder and returns how many went. A file that
        // cannot be deleted stays for a later open; a folder that cannot be read is left alone.
        public static int Prune(string path, int seed, long worldUid, string kind) {
            var moved = 0;
            try {
                var dir = Path.GetDirectoryName(path);
                var names = new List<string>();
                foreach (var file in Directory.GetFiles(dir))
                    names.Add(Path.GetFileName(file));
                foreach (var name in Stale(names, seed, worldUid, kind, Path.GetFileName(path))) {
                    try {
                        File.Delete(Path.Combine(dir, name));
                        moved++;
                    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                        // left in place; a later open will try again
                    }
                }
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                // the folder cannot be read; the store itself still opened
            }
            return moved;
        }

        // Every store of this world and of the kind at hand other than the current one, and every
        // copy set aside from such a store, is stale; a copy set aside is judged by the store it was
        // moved away from. Of the current store's own copies set aside, the last by name is kept.
        public static List<string> Stale(IEnumerable<string> names, int seed, long worldUid, string kind,
            string current) {
            var moved = new List<string>();
            var ours = new List<string>();
            var uid = UidSuffix(worldUid);
            foreach (var name in names) {
                var aside = name.IndexOf(Aside, StringComparison.Ordinal);
                // A copy set aside keeps its store's full name before ".bad-", so cutting there
                // yields that store. Files not ending in the extension, such as the ".compact"
                // copy, are skipped.
                var store = aside >= 0 ? name.Substring(0, aside + Extension.Length) : name;
                if (!store.EndsWith(Extension, StringComparison.Ordinal)) continue;
                if (KindOf(store) != kind) continue;
                // A buildings store is matched by uid alone, so its files from any game or
                // generator version of this world count.
                if (kind == "buildings") {
                    if (!store.StartsWith(string.Format("u{0:x16}.", worldUid),
                        StringComparison.Ordinal)) continue;
                } else {
                    // The "-wg" after the seed keeps seed 1 from matching seed 12.
                    if (!store.StartsWith(seed + "-wg", StringComparison.Ordinal)) continue;
                    var stem = store.Substring(0, store.Length - Extension.Length);
                    if (stem.EndsWith("." + kind, StringComparison.Ordinal))
                        stem = stem.Substring(0, stem.Length - kind.Length - 1);
                    // A name with no uid suffix counts as this world's.
                    if (HasUid(stem) && !stem.EndsWith(uid, StringComparison.Ordinal)) continue;
                }
                if (store != current) moved.Add(name);
                else if (aside >= 0) ours.Add(name);
            }
            // The suffix set aside is a tick count; while counts have the same number of digits,
            // ordinal order is time order, so the newest copy is the one kept.
            ours.Sort(StringComparer.Ordinal);
            moved.AddRange(ours.GetRange(0, Math.Max(0, ours.Count - 1)));
            return moved;
        }
    }

    // One store of generated terrain, all LOD levels, in one file. A torn record at the end is cut
    // away when the file is opened.
    public sealed class TileStore<T> : IDisposable where T : class {
        /// <summary>
        /// Changing this makes every existing file fail its header check, so each is set aside and
        /// rebuilt.
        /// </summary>
        public const int FileVersion = 1;

        static readonly byte[] Magic = Encoding.ASCII.GetBytes("FARLANDS");
        /// <summary>
        /// Four ints (level, x, z, payload size) and a uint FNV-1a checksum of the payload, then
        /// the payload. A later record for a key replaces the earlier one, whose bytes _dead
        /// counts.
        /// </summary>
        const int RecordHeader = 20;

        readonly string _path;
        readonly string _identity;
        FileStream _file;
        readonly ITileCodec<T> _codec;
        readonly Dictionary<TileKey, (long Offset, int Length)> _index = new Dictionary<TileKey, (long, int)>();
        readonly MemoryStream _encoded = new MemoryStream();
        byte[] _payload = new byte[0];
        long _dead;

        // User-facing news about the store, taken once after construction: set aside, truncated,
        // compacted. NoteIsDamage is true when something the player might want to look at was
        // lost; false for ordinary housekeeping.
        public string Note { get; private set; }
        public bool NoteIsDamage { get; private set; }

        // The compaction threshold and a filling factor both have to be cleared before a store is
        // rewritten: four megabytes alone would make a store of a couple of megabytes gratuitously
        // rewrite itself on every open.
        public const long CompactAt = 4L << 20;
        const string CompactSuffix = ".compact";

        public TileStore(string path, string identity, ITileCodec<T> codec) {
            _codec = codec;
            _path = path;
            _identity = identity;
            _file = Open(path);
            try {
                if (!ReadHeader(identity)) {
                    // An empty file just gets a header; only a non-empty one is kept aside for the
                    // player. The handle allows no sharing, so it is closed before File.Move.
                    var foreign = _file.Length > 0;
                    _file.Dispose();
                    if (foreign) {
                        var moved = path + ".bad-" + DateTime.UtcNow.Ticks;
                        File.Move(path, moved);
                        Note = "set aside as " + Path.GetFileName(moved) +
                            " (another world, version or not a store)";
                    }
                    _file = Open(path);
                    _file.SetLength(0);
                    WriteHeader(identity);
                }
                Scan();
                // Compacts only when waste tops 4 MiB and outweighs everything else: a 10 MB file
                // compacts with 6 MB dead, not with 5.
                if (_dead > CompactAt && _dead > _file.Length - _dead)
                    Compact();
            } catch {
                _file.Dispose();
                throw;
            }
        }

        // No share mode: no other process may open the file while the store has it.
        static FileStream Open(string path) {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        bool ReadHeader(string identity) {
            if (_file.Length == 0) return false;
            try {
                _file.Position = 0;
                var r = new BinaryReader(_file, Encoding.UTF8, true);
                var magic = r.ReadBytes(Magic.Length);
                if (magic.Length != Magic.Length) return false;
                for (var i = 0; i < Magic.Length; i++)
                    if (magic[i] != Magic[i]) return false;
                // The identity is a length-prefixed UTF-8 string; a garbled prefix throws or reads
                // a different string, and either way the header fails.
                return r.ReadInt32() == FileVersion && r.ReadString() == identity;
            } catch (Exception e) when (e is EndOfStreamException || e is IOException ||
                e is FormatException) {
                return false;
            }
        }

        void WriteHeader(string identity) {
            var w = new BinaryWriter(_file, Encoding.UTF8, true);
            w.Write(Magic);
            w.Write(FileVersion);
            w.Write(identity);
            w.Flush();
        }

        // Builds the index and cuts away any torn or unreadable record at the end.
        void Scan() {
            var r = new BinaryReader(_file, Encoding.UTF8, true);
            var length = _file.Length;
            while (_file.Position < length) {
                var start = _file.Position;
                // A record is cut together with everything after it, valid or not, when its header
                // or payload is short, its size is not positive, or its checksum fails.
                if (length - start < RecordHeader) { Cut(start); return; }
                var level = r.ReadInt32();
                var x = r.ReadInt32();
                var z = r.ReadInt32();
                var size = r.ReadInt32();
                var sum = r.ReadUInt32();
                if (size <= 0 || length - _file.Position < size) { Cut(start); return; }
                if (!ReadPayload(size) || Fnv(_payload, size) != sum) { Cut(start); return; }
                Index(new TileKey(level, x, z), start + RecordHeader, size);
            }
        }

        void Index(TileKey key, long offset, int length) {
            if (_index.TryGetValue(key, out var previous))
                _dead += RecordHeader + previous.Length;
            _index[key] = (offset, length);
        }

        void Cut(long at) {
            NoteIsDamage = true;
            Note = string.Format("truncated at byte {0} of {1} (a torn or damaged record)",
                at, _file.Length);
            _file.SetLength(at);
            _file.Position = at;
        }

        /// <summary>
        /// One caller at a time: each read moves the shared file position and reuses the shared
        /// payload buffer.
        /// </summary>
        public bool TryRead(TileKey key, out T value) {
            value = null;
            if (!_index.TryGetValue(key, out var entry)) return false;
            _file.Position = entry.Offset;
            // A short read or the codec's InvalidDataException drops the key from the index; the
            // next open indexes the record again if its checksum holds. Other exceptions
            // propagate.
            try {
                if (!ReadPayload(entry.Length)) throw new InvalidDataException("short read");
                value = _codec.Decode(_payload, entry.Length);
                var heard = _codec.KeyOf(value);
                return heard.Equals(key);
            } catch (InvalidDataException) {
                // Dropped from the index only, not from the file.
                _index.Remove(key);
                value = null;
                return false;
            }
        }

        public void Write(T value) {
            _encoded.SetLength(0);
            _codec.Encode(value, _encoded);
            // GetBuffer returns the stream's whole array, which can be longer than its content;
            // size bounds every use of it.
            var buffer = _encoded.GetBuffer();
            // Scan treats a size of zero as damage, so an empty encoding would be cut at the next
            // open along with every later record.
            var size = (int)_encoded.Length;
            var key = _codec.KeyOf(value);
            var at = _file.Length;
            _file.Position = at;
            var w = new BinaryWriter(_file, Encoding.UTF8, true);
            w.Write(key.Level);
            w.Write(key.X);
            w.Write(key.Z);
            w.Write(size);
            w.Write(Fnv(buffer, size));
            w.Write(buffer, 0, size);
            w.Flush();
            Index(key, at + RecordHeader, size);
        }

        // Rewrites the store with every tile's current record once and zero waste, then puts it in
        // place. A failure at any point leaves the old file untouched and this process carries on
        // reading it as it was.
        void Compact() {
            var before = _file.Length;
            var temp = _path + CompactSuffix;
            var ordered = new List<KeyValuePair<TileKey, (long Offset, int Length)>>(_index);
            ordered.Sort((a, b) => a.Value.Offset.CompareTo(b.Value.Offset));
            var moved = new Dictionary<TileKey, (long, int)>(ordered.Count);
            try {
                using (var copy = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    var w = new BinaryWriter(copy, Encoding.UTF8, true);
                    w.Write(Magic);
                    w.Write(FileVersion);
                    w.Write(_identity);
                    foreach (var entry in ordered) {
                        var size = entry.Value.Length;
                        _file.Position = entry.Value.Offset;
                        if (!ReadPayload(size)) throw new IOException("short read");
                        w.Write(entry.Key.Level);
                        w.Write(entry.Key.X);
                        w.Write(entry.Key.Z);
                        w.Write(size);
                        w.Write(Fnv(_payload, size));
                        w.Flush();
                        moved[entry.Key] = (copy.Position, size);
                        w.Write(_payload, 0, size);
                    }
                    w.Flush();
                }
                // The old handle allows no sharing, so it is closed before File.Replace swaps the
                // copy in.
                _file.Dispose();
                File.Replace(temp, _path, null);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                e is PlatformNotSupportedException) {
                // The copy is removed and this process reads on from the old file, without its
                // index having been touched.
                try { File.Delete(temp); } catch (Exception) { }
                Note = (Note != null ? Note + "; " : "") + "not compacted (" + e.GetType().Name +
                    ": " + e.Message + ")";
                // A failure before the dispose leaves the old handle open and its index valid, so
                // nothing more is needed.
                if (_file.CanRead) return;
                // The old handle is gone: reopen and carry on from what is there.
                _file = Open(_path);
                _index.Clear();
                _dead = 0;
                // If the header no longer matches, the file is emptied and started again.
                if (!ReadHeader(_identity)) {
                    _file.SetLength(0);
                    WriteHeader(_identity);
                }
                Scan();
                return;
            }
            _file = Open(_path);
            _index.Clear();
            foreach (var entry in moved) _index[entry.Key] = entry.Value;
            _dead = 0;
            Note = (Note != null ? Note + "; " : "") + string.Format(
                "compacted from {0:F1} MB to {1:F1} MB (records replaced since dropped)",
                before / (double)(1 << 20), _file.Length / (double)(1 << 20));
        }

        bool ReadPayload(int size) {
            if (_payload.Length < size) _payload = new byte[Math.Max(size, _payload.Length * 2)];
            var done = 0;
            // Read may return fewer bytes than asked; end of file before size bytes is a failed
            // read.
            while (done < size) {
                var n = _file.Read(_payload, done, size - done);
                if (n <= 0) return false;
                done += n;
            }
            return true;
        }

        /// <summary>
        /// 32-bit FNV-1a; the multiplication wraps modulo 2^32. Changing it fails every stored
        /// checksum, so every existing file would be cut down to its header.
        /// </summary>
        static uint Fnv(byte[] data, int length) {
            var h = 2166136261u;
            for (var i = 0; i < length; i++) {
                h ^= data[i];
                h *= 16777619u;
            }
            return h;
        }

        public int Count { get { return _index.Count; } }
        public long DeadBytes { get { return _dead; } }

        public void Dispose() { _file.Dispose(); }
    }
}
