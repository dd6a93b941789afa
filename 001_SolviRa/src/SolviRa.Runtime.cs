/*
 * Supplies display names and icons for shop entries, and loads emblem pictures through a bounded
 * download queue with a disk cache. GameItems finds game objects by reflection, caches each lookup
 * per kind and id, and falls back first to language tables, then to a numbered label. ArmPictures
 * accepts only checked image links, restores earlier downloads from a folder under the persistent
 * data path, and downloads with retries and backoff. Its Pump must be called repeatedly, because
 * Get only queues work. Pump advances the queue, and image decoding is capped per frame. Each
 * stored file is named by emblem id and a content tag, so a newer version replaces the older file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace SolviRa
{
    internal static class GameItems
    {
        /// <summary>
        /// Keyed by kind in the high 32 bits and id in the low 32 bits; kind 4, id 7 gives
        /// 0x0000000400000007, and the uint cast keeps a negative id from spilling into the kind
        /// bits.
        /// </summary>
        private static readonly Dictionary<long, Entry> seen = new Dictionary<long, Entry>();

        private sealed class Entry
        {
            internal object item;
            internal string name;
            internal string key;
            /// <summary>
            /// Resource path built once by LookIcon and reused.
            /// </summary>
            internal string path;
            /// <summary>
            /// Earliest realtime at which a failed lookup may be retried.
            /// </summary>
            internal float next;
        }

        private static MethodInfo clanList, enhancerId, name, ico;

        private static FieldInfo table;
        private static Hashtable own;
        private static bool lookBound;
        private static Func<string, Texture2D> look;

        /// <summary>
        /// bound makes Bind run once; off disables every later game lookup after the first
        /// exception.
        /// </summary>
        private static bool bound, off;

        private static Entry Find(int kind, int id)
        {
            // A new entry is stored even when the lookup fails, so repeated calls reuse it instead
            // of allocating.
            long k = ((long)kind << 32) | (uint)id;
            Entry e;
            if (!seen.TryGetValue(k, out e))
                seen[k] = e = new Entry();
            // Found items are kept for good, while misses are retried at most every 5 seconds.
            if (e.item != null || off || Time.realtimeSinceStartup < e.next) return e;
            e.next = Time.realtimeSinceStartup + 5f;
            try
            {
                Bind();
                // Kind 4 scans the clan list; any other kind is asked of RewardIcon.Item.
                e.item = kind == 4 ? Clan(id) : RewardIcon.Item(kind, id);
                if (e.item != null)
                    e.name = name.Invoke(e.item, null) as string;
            }
            catch (Exception x)
            {
                // One failure, such as a missing type or member, stops all later lookups, and
                // callers fall back to table names or numbered labels.
                off = true;
                Debug.LogWarning("[DailyQuests] Clan shop item names off, ids are shown (" + x.GetType().Name + " " + x.Message + ").");
            }
            return e;
        }

        private static void Bind()
        {
            if (bound) return;
            // Set before the lookups, so a failed bind is not retried; the exception reaches
            // Find's catch, which sets off.
            bound = true;
            Assembly game = Assembly.Load("Assembly-CSharp");
            clanList = game.GetType("ch", true).GetMethod("get_Enhancers", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            enhancerId = game.GetType("dd", true).GetMethod("get_EnhancerID", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            Type el = game.GetType("bo", true);
            name = el.GetMethod("get_Name", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            ico = el.GetMethod("get_Ico", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // GetMethod returns null when a member is missing, so this check turns that case into
            // the same exception path as a missing type.
            if (clanList == null || enhancerId == null || name == null || ico == null)
                throw new InvalidOperationException("ch.get_Enhancers, dd.get_EnhancerID or bo.get_Name/get_Ico not found");
        }

        private static object Clan(int id)
        {
            // A linear scan is made on each miss; the first element whose id converts to the
            // requested int wins.
            IList all = clanList.Invoke(null, null) as IList;
            if (all != null)
                foreach (object it in all)
                    if (it != null && Convert.ToInt32(enhancerId.Invoke(it, null), CultureInfo.InvariantCulture) == id) return it;
            return null;
        }

        private static Texture Icon(Entry e)
        {
            try
            {
                // Null when the item is unknown or lookups are off; an exception while getting the
                // icon also yields null, not a failure.
                return e.item == null || off ? null : ico.Invoke(e.item, null) as Texture;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void BindLook()
        {
            if (lookBound) return;
            // Runs once; any member it cannot find stays null, and later calls skip that fallback.
            lookBound = true;
            try
            {
                Assembly game = Assembly.Load("Assembly-CSharp");
                FieldInfo f = game.GetType("LanguageManager", true).GetField("bod", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Only a static Hashtable field is accepted, because TableName reads it as one.
                table = f != null && f.FieldType == typeof(Hashtable) ? f : null;
                Type lk = game.GetType("CCNetcodeRuntime.EnhancerLook", false);
                MethodInfo ic = lk == null ? null : lk.GetMethod("Icon", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                // The delegate is made only when the signature is exactly string to Texture2D, so
                // later calls skip reflection.
                if (ic != null && ic.ReturnType == typeof(Texture2D))
                    look = (Func<string, Texture2D>)Delegate.CreateDelegate(typeof(Func<string, Texture2D>), ic);
                MethodInfo tx = lk == null ? null : lk.GetMethod("Texts", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Hashtable), typeof(string) }, null);
                if (tx != null)
                {
                    Hashtable h = new Hashtable();
                    // The method is asked to fill a fresh table for the "ru" argument; an empty
                    // result is treated as absent.
                    tx.Invoke(null, new object[] { h, "ru" });
                    if (h.Count > 0) own = h;
                }
            }
            catch (Exception)
            {
                // After any exception all three fallbacks are cleared together.
                table = null;
                look = null;
                own = null;
            }
            if (own == null)
                Debug.LogWarning("[DailyQuests] Clan shop: CCNetcodeRuntime.EnhancerLook.Texts not found, an enhancer the game's lists lack shows its number and no icon.");
            if (table == null)
                Debug.LogWarning("[DailyQuests] Clan shop: LanguageManager.bod not found, an enhancer the game's lists lack shows step 180's default name.");
            if (look == null)
                Debug.LogWarning("[DailyQuests] Clan shop: CCNetcodeRuntime.EnhancerLook.Icon not found, an enhancer the game's lists lack shows no icon.");
        }

        // Whether the mod's own table has the enhancer.
        private static bool Named(Entry e, int id)
        {
            BindLook();
            // The key is built once per entry; id 5 gives "enhancer_5_name". Both name and icon
            // fallbacks apply only when the mod's table has this key.
            if (e.key == null) e.key = "enhancer_" + id.ToString(CultureInfo.InvariantCulture) + "_name";
            return own != null && own.ContainsKey(e.key);
        }

        // The game's own table first, the mod's own second.
        private static string TableName(Entry e, int id)
        {
            if (!Named(e, id)) return null;
            // The game's table is read at each call, so entries added to it later are seen.
            Hashtable t = table == null ? null : table.GetValue(null) as Hashtable;
            string s = t == null ? null : t[e.key] as string;
            // An empty or missing game text falls back to the mod's own text for the same key.
            return string.IsNullOrEmpty(s) ? own[e.key] as string : s;
        }

        private static Texture LookIcon(Entry e, int id)
        {
            if (!Named(e, id) || look == null) return null;
            // Ids are padded to three digits: 5 gives ".../005", while 1234 stays "1234".
            if (e.path == null) e.path = "GUI/Icons/Enhancer/" + id.ToString("000", CultureInfo.InvariantCulture);
            return look(e.path);
        }

        private static Entry Enhancer(int id, bool clan)
        {
            Entry e = Find(clan ? 4 : 2, id);
            // A non-clan enhancer missing from kind 2 is looked up again among clan enhancers, and
            // that entry is returned; a clan request uses kind 4 alone.
            return e.item != null || clan ? e : Find(4, id);
        }

        internal static string EnhancerName(int id, bool clan)
        {
            Entry e = Enhancer(id, clan);
            // Order: the game object's name, then a table name, then a numbered label that differs
            // for clan and non-clan enhancers.
            return string.IsNullOrEmpty(e.name) ? (TableName(e, id) ?? (clan ? "Клановый усилитель №" : "Усилитель №") + id) : e.name;
        }

        internal static Texture EnhancerIcon(int id, bool clan)
        {
            Entry e = Enhancer(id, clan);
            // The looked-up icon is used only when the game has no object for the id.
            return e.item == null ? LookIcon(e, id) : Icon(e);
        }

        internal static string ItemName(int type, int id)
        {
            // Only types 1 and 3 are looked up; any other type gets the numbered label without
            // touching the cache.
            Entry e = type == 1 || type == 3 ? Find(type, id) : null;
            return e != null && !string.IsNullOrEmpty(e.name) ? e.name : (type == 1 ? "Оружие №" : "Предмет №") + id;
        }

        internal static Texture ItemIcon(int type, int id)
        {
            return type == 1 || type == 3 ? Icon(Find(type, id)) : null;
        }
    }

    internal static class ArmPictures
    {
        private sealed class Entry
        {
            internal readonly int id;
            /// <summary>
            /// url is the full link; v is the 16 hex digits from its "?v=" part.
            /// </summary>
            internal string url, v;
            internal Texture2D picture;
            /// <summary>
            /// tag describes the shown picture and disk the file on disk: "d" for an unversioned
            /// link, 16 hex digits, or "u" plus those digits when the hash check failed.
            /// </summary>
            internal string tag, disk;
            internal DateTime diskAt;
            /// <summary>
            /// Length and hash of the disk bytes, used by FromSite to see whether a refetch brought
            /// the same file.
            /// </summary>
            internal int diskLength;
            internal ulong diskSum;
            /// <summary>
            /// read means the disk copy was tried once; queued means the entry is in busy.
            /// </summary>
            internal bool read;
            internal bool queued;
            /// <summary>
            /// At most one refetch per entry while a picture is already shown.
            /// </summary>
            internal bool refresh, refreshed;
            internal WWW request;
            /// <summary>
            /// Tag the running request was made for; it becomes the file's tag.
            /// </summary>
            internal string asked;
            /// <summary>
            /// Downloaded bytes waiting for a decode slot.
            /// </summary>
            internal byte[] bytes;
            /// <summary>
            /// next is the backoff time before another try.
            /// </summary>
            internal float started, next;
            internal int tries;

            internal Entry(int id) { this.id = id; }
        }

        private static readonly Dictionary<int, Entry> seen = new Dictionary<int, Entry>();
        private static readonly List<Entry> busy = new List<Entry>();

        /// <summary>
        /// Frame for which decoded counts decodes; decoding is switched each Pump by the lobby
        /// flag.
        /// </summary>
        private static int decodeFrame = -1;
        private static bool decoding = true;

        /// <summary>
        /// At most 6 requests open at once and 4 attempts per emblem.
        /// </summary>
        private const int Parallel = 6, Tries = 4;
        private const int Decodes = 3;
        /// <summary>
        /// Downloads and files from 24 bytes to 1 MiB, with images up to 1024 px per side.
        /// </summary>
        private const int MinBytes = 24, MaxBytes = 1048576;
        /// <summary>
        /// KeptSide is both the minimum side for saving a picture and the count of hex digits in a
        /// version tag.
        /// </summary>
        private const int MaxSide = 1024, KeptSide = 16;
        /// <summary>
        /// The cache is trimmed to 600 files and 64 MiB; at most 200 entries are queued from disk
        /// at start.
        /// </summary>
        private const int KeepFiles = 600;
        private const int Warmed = 200;
        private const long KeepBytes = 67108864;
        private const float Timeout = 15f;
        private const double FreshHours = 24d;

        /// <summary>
        /// Ids from 1000 use the first path and PNG; lower ids use the second path and JPEG.
        /// </summary>
        private const int OursFrom = 1000;
        internal static string Host = "https://kontracity.ru";
        private const string Ours = "/api/game/clan/arm-image/";
        private const string Stock = "/img/arms/";

        /// <summary>
        /// Parse results; a non-negative result is the index of the version digits.
        /// </summary>
        private const int Refused = -2, Unversioned = -1;

        private const string HexDigits = "0123456789abcdef";

        private static int flying;
        private static int decoded;
        private const string Folder = "cc_arms", Plain = "d";
        private static bool indexed, diskOff;
        private static string dir;
        /// <summary>
        /// Random per run, so temporary files of separate writers do not collide.
        /// </summary>
        private static readonly string Writer = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Set when any picture becomes available, whether from disk or download.
        /// </summary>
        internal static bool Ready;

        internal static Texture Get(int id, string address)
        {
            int vi = Parse(id, address);
            if (vi == Refused) return null;
            Warm();
            Entry e = Find(id);
            // The link is replaced when none is set or when a versioned link names a different
            // version; an unversioned link never replaces a set one.
            if (e.url == null || vi >= 0 && (e.v == null || string.CompareOrdinal(address, vi, e.v, 0, KeptSide) != 0))
            {
                // A relative link gets the host prefix.
                e.url = address[0] == '/' ? Host + address : address;
                if (vi >= 0) e.v = address.Substring(vi, KeptSide);
                // May mark an already shown picture for one refetch.
                Plan(e);
            }
            if (!e.queued && Work(e))
            {
                e.queued = true;
                busy.Add(e);
            }
            // Null while the picture is still loading or has failed; Pump must run for it to
            // appear.
            return e.picture;
        }

        internal static bool Coming(int id)
        {
            Entry e;
            // True while no picture is shown and an unread disk copy or a download try remains.
            return seen.TryGetValue(id, out e) && e.picture == null &&
                (e.disk != null && !e.read || e.url != null && e.tries < Tries);
        }

        internal static void Pump(float now, bool lobby)
        {
            decoding = lobby;
            // The index advances only for kept entries, because RemoveAt shifts the rest down.
            for (int i = 0; i < busy.Count; )
            {
                Entry e = busy[i];
                try
                {
                    Step(e, now);
                }
                catch (Exception x)
                {
                    // An error gives up on the emblem for this session: the request is released
                    // and read, refreshed and tries are set so Work returns false.
                    Drop(e);
                    e.bytes = null;
                    e.read = e.refreshed = true;
                    e.tries = Tries;
                    Debug.LogWarning("[DailyQuests] Emblem pictures: emblem " + e.id + " left out (" + x.GetType().Name + " " + x.Message + ").");
                }
                if (Work(e)) { i++; continue; }
                e.queued = false;
                busy.RemoveAt(i);
            }
        }

        // What still has a file or a link to try; a visible one with a stale tag is queued once.
        private static bool Work(Entry e)
        {
            if (e.request == null && e.bytes == null)
                return e.picture == null ? e.disk != null && !e.read || e.url != null && e.tries < Tries : e.refresh && !e.refreshed;
            return true;
        }

        private static void Step(Entry e, float now)
        {
            // Poll returns true only once the request has finished or timed out, and processing
            // then goes on to the bytes in the same step.
            if (e.request != null && !Poll(e, now)) return;
            if (e.bytes != null)
            {
                // Decoding waits for a frame with spare budget; the bytes stay pending.
                if (Budget()) FromSite(e, now);
                return;
            }
            if (e.picture == null)
            {
                if (e.disk != null && !e.read)
                {
                    // The disk copy is tried before any download.
                    if (Budget()) FromDisk(e);
                }
                else if (decoding && e.url != null && e.tries < Tries && now >= e.next && flying < Parallel)
                    Begin(e, now);
            }
            else if (decoding && e.refresh && !e.refreshed && e.url != null && flying < Parallel)
            {
                // Set before the request, so the refetch happens once even if it fails.
                e.refreshed = true;
                Begin(e, now);
            }
        }

        private static Entry Find(int id)
        {
            Entry e;
            if (!seen.TryGetValue(id, out e))
                seen[id] = e = new Entry(id);
            return e;
        }

        private static void Plan(Entry e)
        {
            // Applies only to a shown picture with a link and no refetch yet.
            if (e.picture == null || e.refreshed || e.url == null) return;
            double ageHours = (DateTime.UtcNow - e.diskAt).TotalHours;
            // The disk file is stale when it is the shown picture and is at least 24 hours old, or
            // dated in the future.
            bool keepable = e.disk != null && e.tag == e.disk && (ageHours < 0 || ageHours >= FreshHours);
            // With a version, a different tag is refetched unless it is that version's failed-hash
            // marker, which is refetched only once stale; without a version, a stale copy is
            // refetched. For example, tag "d" on disk 30 hours with no version causes a refetch.
            if (e.v != null ? e.tag != e.v && (keepable || !Unverified(e.tag, e.v)) : keepable)
                e.refresh = true;
        }

        private static bool Budget()
        {
            int f = Time.frameCount;
            if (f != decodeFrame)
            {
                decodeFrame = f;
                decoded = 0;
            }
            // Allows 3 decodes per frame, and none outside the lobby.
            if (!decoding || decoded >= Decodes) return false;
            decoded++;
            return true;
        }

        private static void Begin(Entry e, float now)
        {
            // An unversioned request is tagged "d".
            e.asked = e.v ?? Plain;
            try
            {
                e.request = new WWW(e.url);
                e.started = now;
                flying++;
            }
            catch (Exception)
            {
                // A constructor failure counts as a failed try.
                Drop(e);
                Failed(e, now);
            }
        }

        private static bool Poll(Entry e, float now)
        {
            WWW r = e.request;
            bool done = r.isDone;
            // A request is given 15 seconds before being treated as failed.
            if (!done && now - e.started < Timeout) return false;
            byte[] body = null;
            try
            {
                // Bytes are kept only for a finished request with no error and a 200 status; any
                // exception here counts as failure.
                if (done && string.IsNullOrEmpty(r.error) && Status200(r)) body = r.bytes;
            }
            catch (Exception) { }
            Drop(e);
            if (body == null) Failed(e, now);
            else e.bytes = body;
            return true;
        }

        private static bool Status200(WWW r)
        {
            Dictionary<string, string> headers = r.responseHeaders;
            string status;
            // Missing headers or a missing status line count as success; otherwise " 200" must
            // appear after the start, as in "HTTP/1.1 200 OK".
            return headers == null || !headers.TryGetValue("STATUS", out status) || status.IndexOf(" 200", StringComparison.Ordinal) > 0;
        }

        private static void Drop(Entry e)
        {
            if (e.request == null) return;
            try { e.request.Dispose(); } catch (Exception) { }
            e.request = null;
            // Keeps flying matched to open requests; the null check above makes repeat calls
            // harmless.
            flying--;
        }

        private static void Failed(Entry e, float now)
        {
            // A failed refetch of a shown picture costs no tries.
            if (e.picture != null) return;
            e.tries++;
            // Backoff of 10, 20, then 40 seconds: tries 1 gives 10 << 0, and tries 3 gives 10 <<
            // 2.
            e.next = now + (10 << Math.Min(e.tries - 1, 2));
            if (e.tries == Tries)
                Debug.LogWarning("[DailyQuests] Clan shop: the picture of emblem " + e.id + " did not load from the site; the game's own is shown, if any.");
        }

        private static void FromSite(Entry e, float now)
        {
            byte[] b = e.bytes;
            e.bytes = null;
            // A failed hash check changes the tag to "u" plus the version, so the file is saved
            // under a tag Plan will not refetch at once.
            e.asked = Verified(e.asked, b);
            if (e.picture != null)
            {
                // Same tag, length and hash as the disk file: only the file time is renewed, which
                // resets its age.
                if (e.asked == e.disk && b.Length == e.diskLength && Sum(b) == e.diskSum)
                {
                    Touch(e);
                    return;
                }
                // A refetch never replaces the shown texture; a valid new image only replaces the
                // disk file, for the next session.
                Texture2D nt = Decode(b);
                if (nt == null) return;
                bool keep = Kept(nt);
                UnityEngine.Object.Destroy(nt);
                if (keep) Save(e, b);
                return;
            }
            Texture2D t = Decode(b);
            if (t == null)
            {
                // A picture that cannot be decoded counts as a failed try.
                Failed(e, now);
                return;
            }
            e.picture = t;
            e.tag = e.asked;
            e.read = true;
            Ready = true;
            // Pictures smaller than 16 px on a side are shown but not saved.
            if (Kept(t)) Save(e, b);
            // A picture from an unverified download may be scheduled here for a refetch.
            Plan(e);
        }

        private static Texture2D Decode(byte[] b)
        {
            // Size and header checks reject oversized or non-image data before Unity decodes it.
            if (b.Length < MinBytes || b.Length > MaxBytes ||
                !ArmAnim.PngWithin(b, MaxSide) && !JpegWithin(b, MaxSide)) return null;
            Texture2D t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            // Keeps the texture out of the hierarchy and scene saving; it lives until destroyed.
            t.hideFlags = HideFlags.HideAndDontSave;
            // Passing true makes the texture unreadable from script after upload.
            if (!t.LoadImage(b, true))
            {
                UnityEngine.Object.Destroy(t);
                return null;
            }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        private static bool Kept(Texture2D t) { return t.width >= KeptSide && t.height >= KeptSide; }

        internal static bool JpegWithin(byte[] b, int max)
        {
            // Requires the FF D8 start marker followed by another marker.
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF) return false;
            int q = 2;
            while (q + 4 <= b.Length)
            {
                if (b[q] != 0xFF) return false;
                int m = b[q + 1];
                // Extra FF fill bytes are skipped one at a time.
                if (m == 0xFF) { q++; continue; }
                // Markers with no length field (01, D0 to D8) take two bytes.
                if (m == 0x01 || m >= 0xD0 && m <= 0xD8) { q += 2; continue; }
                // The big-endian segment length counts its own two bytes but not the marker.
                int length = b[q + 2] << 8 | b[q + 3];
                if (length < 2 || q + 2 + length > b.Length) return false;
                if (m == 0xC0 || m == 0xC1 || m == 0xC2)
                {
                    // Length 7 or more, checked against the buffer above, makes the dimension
                    // bytes up to offset 8 readable.
                    if (length < 7) return false;
                    // Both 16-bit dimensions of a baseline, extended or progressive frame header
                    // must be 1 to max.
                    int w = b[q + 5] << 8 | b[q + 6], h = b[q + 7] << 8 | b[q + 8];
                    return h > 0 && w > 0 && h <= max && w <= max;
                }
                // Scan data or an end marker before any frame header, or any other frame type, is
                // rejected.
                if (m == 0xDA || m == 0xD9 || m >= 0xC3 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) return false;
                q += 2 + length;
            }
            return false;
        }

        private static string Verified(string asked, byte[] b)
        {
            if (asked == Plain) return Plain;
            byte[] hash;
            using (SHA256 s = SHA256.Create())
                hash = s.ComputeHash(b);
            // The first 8 bytes of SHA-256 must match the 16 lowercase hex digits of the version.
            for (int i = 0; i < 8; i++)
                if (asked[2 * i] != HexDigits[hash[i] >> 4] || asked[2 * i + 1] != HexDigits[hash[i] & 15])
                    return "u" + asked;
            return asked;
        }

        private static bool Unverified(string tag, string v)
        {
            // True when tag is "u" followed by the same 16 digits as v.
            return tag != null && tag.Length == 17 && tag[0] == 'u' && string.CompareOrdinal(tag, 1, v, 0, KeptSide) == 0;
        }

        private static ulong Sum(byte[] b)
        {
            // 64-bit FNV-1a over all bytes, used only to compare a download with the disk copy.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < b.Length; i++) { h ^= b[i]; h *= 1099511628211UL; }
            return h;
        }

        private static int Parse(int id, string a)
        {
            // Links over 256 characters are refused.
            if (a == null || a.Length > 256) return Refused;
            // An absolute link is accepted only with this host followed by '/'; p then skips the
            // host.
            int p = a.Length > Host.Length && a[Host.Length] == '/' && string.CompareOrdinal(a, 0, Host, 0, Host.Length) == 0 ? Host.Length : 0;
            bool ours = Starts(a, p, Ours);
            // The second path is accepted only as an absolute link on the host.
            if (!ours && (p == 0 || !Starts(a, p, Stock))) return Refused;
            if (ours ? id < OursFrom || id > 32767 : id < 1 || id >= OursFrom) return Refused;
            p += ours ? Ours.Length : Stock.Length;
            int n = 0, start = p;
            while (p < a.Length && p - start < 6 && a[p] >= '0' && a[p] <= '9') n = n * 10 + a[p++] - '0';
            // Digits (at most 6, no leading zero) must equal id; for id 1234,
            // "/api/game/clan/arm-image/1234.png" yields Unversioned.
            if (p == start || a[start] == '0' || n != id) return Refused;
            if (!Starts(a, p, ours ? ".png" : ".jpg")) return Refused;
            p += 4;
            if (p == a.Length) return Unversioned;
            // Otherwise exactly "?v=" and 16 lowercase hex digits must follow the extension.
            if (a.Length != p + 19 || !Starts(a, p, "?v=")) return Refused;
            for (int i = p + 3; i < a.Length; i++)
            {
                char c = a[i];
                if (c < '0' || c > '9' && (c < 'a' || c > 'f')) return Refused;
            }
            return p + 3;
        }

        private static bool Starts(string a, int at, string p)
        {
            return a.Length - at >= p.Length && string.CompareOrdinal(a, at, p, 0, p.Length) == 0;
        }

        internal static void Warm()
        {
            // Runs once per session; any exception turns off disk use.
            if (indexed) return;
            indexed = true;
            try
            {
                dir = Path.Combine(Application.persistentDataPath, Folder);
                Directory.CreateDirectory(dir);
                Dictionary<int, FileInfo> newest = new Dictionary<int, FileInfo>();
                Dictionary<int, string> tag = new Dictionary<int, string>();
                int removed = 0;
                foreach (FileInfo fi in new DirectoryInfo(dir).GetFiles())
                {
                    if (fi.Name.EndsWith(".part", StringComparison.Ordinal))
                    {
                        // Temporary files are removed only after 10 minutes, so another writer's
                        // unfinished file is left alone.
                        if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes >= 10) { fi.Delete(); removed++; }
                        continue;
                    }
                    int id;
                    string t;
                    if (!Copy(fi.Name, out id, out t)) continue;
                    FileInfo old;
                    if (newest.TryGetValue(id, out old))
                    {
                        // Only the newest file per id is kept; the older one is deleted.
                        if (old.LastWriteTimeUtc >= fi.LastWriteTimeUtc) { fi.Delete(); removed++; continue; }
                        old.Delete();
                        removed++;
                    }
                    newest[id] = fi;
                    tag[id] = t;
                }
                List<int> ids = new List<int>(newest.Keys);
                ids.Sort(delegate(int x, int y) { return newest[x].LastWriteTimeUtc.CompareTo(newest[y].LastWriteTimeUtc); });
                long bytes = 0;
                foreach (int id in ids) bytes += newest[id].Length;
                int i = 0;
                // Oldest files are removed first until at most 600 files and 64 MiB remain.
                for (; i < ids.Count && (ids.Count - i > KeepFiles || bytes > KeepBytes); i++)
                {
                    bytes -= newest[ids[i]].Length;
                    newest[ids[i]].Delete();
                    removed++;
                }
                ids.RemoveRange(0, i);
                // Restored in id order, so the first 200 ids are queued, not the most recent.
                ids.Sort();
                foreach (int id in ids)
                {
                    Entry e = Find(id);
                    e.disk = tag[id];
                    e.diskAt = newest[id].LastWriteTimeUtc;
                    // Length is recorded for FromDisk's size check before reading.
                    e.diskLength = (int)Math.Min(newest[id].Length, int.MaxValue);
                    if (busy.Count < Warmed && !e.queued)
                    {
                        e.queued = true;
                        busy.Add(e);
                    }
                }
                Debug.Log("[DailyQuests] Emblem pictures: "
                    + ids.Count + " kept on disk (" + (bytes >> 10) + " KB)" + (removed > 0 ? ", " + removed + " removed" : "") + ".");
            }
            catch (Exception x)
            {
                Off(x);
            }
        }

        private static bool Copy(string name, out int id, out string tag)
        {
            id = 0;
            tag = null;
            int d = name.IndexOf('-');
            // Name form "<id>-<tag>.img"; "1234-d.img" gives id 1234 and tag "d". The 1 to 5 digit
            // id must not start with 0, and the tag must not be empty.
            if (d < 1 || d > 5 || name[0] == '0' || !name.EndsWith(".img", StringComparison.Ordinal) || name.Length < d + 6) return false;
            for (int i = 0; i < d; i++)
            {
                char c = name[i];
                if (c < '0' || c > '9') return false;
                id = id * 10 + c - '0';
            }
            tag = name.Substring(d + 1, name.Length - d - 5);
            if (id < 1 || id > 32767) return false;
            if (tag == Plain) return true;
            int u = tag.Length == 17 && tag[0] == 'u' ? 1 : 0;
            // Besides "d", tags must be 16 hex digits, optionally after 'u'.
            if (tag.Length - u != KeptSide) return false;
            for (int i = u; i < tag.Length; i++)
            {
                char c = tag[i];
                if (c < '0' || c > '9' && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        private static string PathOf(int id, string tag)
        {
            return Path.Combine(dir, id.ToString(CultureInfo.InvariantCulture) + "-" + tag + ".img");
        }

        private static void FromDisk(Entry e)
        {
            // Set first, so a failed read is not retried.
            e.read = true;
            if (diskOff) return;
            string fp = PathOf(e.id, e.disk);
            byte[] b = null;
            try
            {
                // A file outside the size limits is not read, and is deleted below.
                if (e.diskLength >= MinBytes && e.diskLength <= MaxBytes) b = File.ReadAllBytes(fp);
            }
            catch (FileNotFoundException)
            {
                // A missing file forgets only this copy; disk use stays on.
                e.disk = null;
                return;
            }
            catch (Exception x)
            {
                Off(x);
                return;
            }
            Texture2D t = b == null ? null : Decode(b);
            // Undecodable or too small files are deleted so they are not restored again.
            if (t == null || !Kept(t))
            {
                if (t != null) UnityEngine.Object.Destroy(t);
                try { File.Delete(fp); } catch (Exception x) { Off(x); }
                e.disk = null;
                return;
            }
            e.picture = t;
            e.tag = e.disk;
            e.diskLength = b.Length;
            // Recorded so FromSite can tell an unchanged refetch.
            e.diskSum = Sum(b);
            Ready = true;
            Plan(e);
        }

        private static void Off(Exception x)
        {
            if (diskOff) return;
            diskOff = true;
            Debug.LogWarning("[DailyQuests] Emblem pictures: the copies on disk are off (" + x.GetType().Name + " " + x.Message + "); they come from the site.");
        }

        private static void Save(Entry e, byte[] b)
        {
            if (diskOff || dir == null) return;
            // The target name uses the tag of this download.
            string fp = PathOf(e.id, e.asked);
            string part = fp + "." + Writer + ".part";
            // A file under another tag is deleted only after the new one is in place.
            string old = e.disk != null && e.disk != e.asked ? PathOf(e.id, e.disk) : null;
            try
            {
                // Data is written to a temporary file first, so a partial write never carries a
                // valid cache name.
                File.WriteAllBytes(part, b);
            }
            catch (Exception x)
            {
                Off(x);
                return;
            }
            try
            {
                if (File.Exists(fp)) File.Delete(fp);
                // Any IO error from the delete, the move or the old-file delete only removes the
                // temporary file; other errors turn off disk use.
                File.Move(part, fp);
                // The entry is updated only after the file has moved into place.
                e.disk = e.asked;
                e.diskAt = DateTime.UtcNow;
                e.diskLength = b.Length;
                e.diskSum = Sum(b);
                if (old != null) File.Delete(old);
            }
            catch (IOException)
            {
                try { File.Delete(part); } catch (Exception) { }
            }
            catch (Exception x)
            {
                Off(x);
            }
        }

        private static void Touch(Entry e)
        {
            if (diskOff) return;
            try
            {
                // A newer time keeps the file out of Warm's oldest-first trimming, and diskAt
                // restarts the 24-hour freshness period.
                File.SetLastWriteTimeUtc(PathOf(e.id, e.disk), DateTime.UtcNow);
                e.diskAt = DateTime.UtcNow;
            }
            catch (IOException)
            {
            }
            catch (Exception x)
            {
                Off(x);
            }
        }
    }
}
