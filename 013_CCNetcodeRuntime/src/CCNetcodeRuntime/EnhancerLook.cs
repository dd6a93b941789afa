using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace CCNetcodeRuntime
{
    // The picture for each enhancer icon path the game asks for: the one the
    // site's row names, verified and cached on disk, else the mod's own
    // drawn one. On a dev build the site's row may also set the enhancer's
    // name and text.
    public static class EnhancerLook
    {
        static string
            SiteAssets = "https://assets.example/api/game/bank/asset/";
        // What the site's asset column maps an enhancer to. Its picture wins
        // over the mod's own one.
        private static readonly Dictionary<int, string> Urls
            = new Dictionary<int, string>();
        private static readonly Dictionary<string, Remote> Remotes
            = new Dictionary<string, Remote>();
        private static readonly Dictionary<int, Texture2D> Drawn
            = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<Type, MethodInfo> IdGetters
            = new Dictionary<Type, MethodInfo>();
        private static int polledFrame = -1;
        private const string Prefix = "GUI/Icons/Enhancer/";
        private static readonly List<Remote> InFlight
            = new List<Remote>();

        private const string Folder = "cc_icons";
        private const int MaxBytes = 256 * 1024, MaxSide = 256, Attempts = 3,
            Parallel = 4, MaxUrl = 300;
        private const float TimeoutSeconds = 20f, RetrySeconds = 60f;
        private static bool rowsOff, badUrlSaid, textsOff, iconsOff;
        private static Type rowType;
        private static MethodInfo rowItem, rowValue;
        private static FieldInfo nameField, descField;

        public static bool Stand { get { return RelayList.BuildTarget() != "main"; } }

        public static Texture2D Icon(string path)
        {
            if (iconsOff) return null;
            try
            {
                int id = IdOf(path);
                if (id <= 0) return null;
                // One poll per frame, whatever asked.
                PollAll();
                string url;
                Texture2D remote = Urls.TryGetValue(id, out url)
                    ? Fetch(url) : null;
                if (remote != null) return remote;
                return Default(id);
            }
            catch (Exception x)
            {
                iconsOff = true;
                Debug.LogWarning("[CCNetcode] enhancer icons off: "
                    + x.GetType().Name + " " + x.Message
                    + "; the game's own icons stay");
                return null;
            }
        }
        private static void PollAll()
        {
            int frame = Time.frameCount;
            if (frame == polledFrame) return;
            polledFrame = frame;
            for (int i = InFlight.Count - 1; i >= 0; i--)
            {
                // Poll may finish a request and drop it from InFlight, so the
                // count is read again every step.
                if (i < InFlight.Count)
                    Poll(InFlight[i]);
            }
        }

        // "GUI/Icons/Enhancer/" + three or four decimal digits, nothing else.
        public static int IdOf(string path)
        {
            if (path == null || path.Length < Prefix.Length + 3
                || path.Length > Prefix.Length + 4
                || string.CompareOrdinal(path, 0, Prefix, 0, Prefix.Length) != 0)
                return 0;
            int id = 0;
            for (int i = Prefix.Length; i < path.Length; i++)
            {
                char c = path[i];
                if (c < '0' || c > '9') return 0;
                id = id * 10 + (c - '0');
            }
            return id;
        }

        // The mod's own picture for an enhancer, decoded once; null when it
        // has none or it does not load.
        private static Texture2D Default(int id)
        {
            Texture2D texture;
            if (Drawn.TryGetValue(id, out texture)) return texture;
            texture = null;
            string png;
            if (EnhancerArt.Icons.TryGetValue(id, out png))
            {
                try { texture = Decode(Convert.FromBase64String(png), "cc_enhancer_" + id); }
                catch (Exception) { texture = null; }
                if (texture == null)
                    Debug.LogWarning("[CCNetcode] enhancer icon " + id
                        + ": the drawn default did not load"
                        + ", the cell stays empty");
            }
            Drawn[id] = texture;
            return texture;
        }

        // A picture between 2 and MaxSide px a side, or null; what does not
        // fit is destroyed at once.
        private static Texture2D Decode(byte[] bytes, string name)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes) || texture.width < 2 || texture.height < 2
                || texture.width > MaxSide || texture.height > MaxSide)
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }

        // One picture the site names: the copy on disk when it is the file
        // the address names, else the network with retries. The texture is
        // handed back only whole.
        private sealed class Remote
        {
            public string Url;                  // where the picture is fetched from
            public string Sha;                  // file name on the site, == disk name == sha256 of the bytes
            public Texture2D Texture;
            public UnityWebRequest Request;     // in flight, or null
            public float Started;               // when the GET left
            public float NextTry;               // realtime before the next attempt
            public int Tries;
            public bool DiskTried;              // the copy on disk was looked at once
            public bool Dead;                   // refused or given up, the default stays
        }

        // An asset address is SiteAssets + 64 lowercase hex + ".png", nothing
        // else, and the hex is the file name.
        public static string ShaOf(string url)
        {
            if (url == null || url.Length > MaxUrl
                || url.Length != SiteAssets.Length + 64 + 4
                || !url.StartsWith(SiteAssets, StringComparison.Ordinal)
                || !url.EndsWith(".png", StringComparison.Ordinal))
                return null;
            string sha = url.Substring(SiteAssets.Length, 64);
            for (int i = 0; i < sha.Length; i++)
            {
                char c = sha[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return null;
            }
            return sha;
        }

        // At most Parallel requests are in flight at once. The texture is
        // handed back only when it is whole and between 2 and 256 px a side.
        private static Texture2D Fetch(string url)
        {
            Remote remote;
            if (!Remotes.TryGetValue(url, out remote))
            {
                remote = new Remote { Url = url, Sha = ShaOf(url) };
                Remotes[url] = remote;
            }
            if (remote.Texture != null || remote.Dead || remote.Sha == null)
                return remote.Texture;

            if (!remote.DiskTried)
            {
                // Exactly once: the copy on disk is looked at before any
                // network.
                remote.DiskTried = true;
                remote.Texture = FromDisk(remote);
                if (remote.Texture != null) return remote.Texture;
            }
            if (remote.Request == null && Time.realtimeSinceStartup >= remote.NextTry
                && InFlight.Count < Parallel)
                Begin(remote);
            return remote.Texture;
        }

        private static void Begin(Remote remote)
        {
            remote.Tries++;
            try
            {
                remote.Request = UnityWebRequest.Get(remote.Url);
                remote.Request.disposeDownloadHandlerOnDispose = true;
                remote.Started = Time.realtimeSinceStartup;
                InFlight.Add(remote);
                remote.Request.Send();
            }
            catch (Exception x)
            {
                Drop(remote);
                Failed(remote, "not sent (" + x.GetType().Name + ")");
            }
        }

        private static void Poll(Remote remote)
        {
            UnityWebRequest request = remote.Request;
            bool done = request.isDone;
            if (!done && Time.realtimeSinceStartup - remote.Started < TimeoutSeconds)
                return;

            byte[] bytes = null;
            string failure = null;
            try
            {
                if (!done)
                    failure = "no answer in " + (int)TimeoutSeconds + " s";
                else if (request.isError)
                    failure = "network error";
                else if (request.responseCode != 200)
                    failure = "http " + request.responseCode;
                else
                    bytes = request.downloadHandler.data;
            }
            catch (Exception x)
            {
                failure = "unreadable (" + x.GetType().Name + ")";
            }

            Drop(remote);
            if (failure != null) { Failed(remote, failure); return; }
            Texture2D texture = Check(remote, bytes);
            if (texture == null) return;            // Check has refused it and said why

            remote.Texture = texture;
            // A good answer is kept in the persistentDataPath, under the
            // address's final file name, and looked at once
            // the same way every launch: copy that decodes and hashes to the
            // name is not fetched again.
            Save(remote, bytes);
            Debug.Log("[CCNetcode] enhancer icon " + Short(remote) + ": "
                + texture.width + "x" + texture.height + " from the site");
        }

        private static void Drop(Remote remote)
        {
            if (remote.Request == null) return;
            try { remote.Request.Dispose(); } catch (Exception) { }
            remote.Request = null;
            InFlight.Remove(remote);
        }

        // Bytes are kept only when they are exactly the file the address
        // names, and decode to a plausible picture. Anything else is kept out
        // of the game: the default stays.
        private static Texture2D Check(Remote remote, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
            {
                Refuse(remote, "a file of " + (bytes == null ? 0 : bytes.Length) + " bytes");
                return null;
            }
            if (Sha256(bytes) != remote.Sha)
            {
                Refuse(remote, "bytes that are not the file the address names");
                return null;
            }
            Texture2D texture = Decode(bytes, "cc_enhancer_" + Short(remote));
            if (texture == null)
                Refuse(remote, "not a picture of at most " + MaxSide + " px a side");
            return texture;
        }

        private static void Failed(Remote remote, string why)
        {
            if (remote.Tries >= Attempts)
            {
                remote.Dead = true;
                Debug.LogWarning("[CCNetcode] enhancer icon " + Short(remote) + ": "
                    + why + " after " + remote.Tries + " tries, the default stays");
            }
            else
            {
                remote.NextTry = Time.realtimeSinceStartup + RetrySeconds;
                Debug.Log("[CCNetcode] enhancer icon " + Short(remote) + ": " + why
                    + ", again in " + (int)RetrySeconds + " s");
            }
        }

        private static void Refuse(Remote remote, string what)
        {
            remote.Dead = true;
            Debug.LogWarning("[CCNetcode] enhancer icon " + Short(remote)
                + ": the site gave " + what + ", the default stays");
        }

        private static string Short(Remote remote)
        {
            return remote.Sha == null ? "?" : remote.Sha.Substring(0, 12);
        }

        // The site answers with a content address: the file name is the hex
        // of the sha256 of its bytes, and an install checks what came off its
        // disk against the name it fetched.

        public static string Sha256(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha
                       = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                char[] hex = new char[hash.Length * 2];
                for (int i = 0; i < hash.Length; i++)
                {
                    hex[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                    hex[i * 2 + 1] = "0123456789abcdef"[hash[i] & 15];
                }
                return new string(hex);
            }
        }

        // persistentDataPath/cc_icons/<sha256>.png.
        private static string DiskPath(Remote remote)
        {
            return System.IO.Path.Combine(
                System.IO.Path.Combine(Application.persistentDataPath, Folder),
                remote.Sha + ".png");
        }

        // The copy on disk counts only if it is really the file this address
        // names: it decodes to a whole picture and hashes to the name, or it
        // is removed and the site is asked.
        private static Texture2D FromDisk(Remote remote)
        {
            try
            {
                string path = DiskPath(remote);
                if (!System.IO.File.Exists(path)) return null;
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                if (bytes.Length > MaxBytes || Sha256(bytes) != remote.Sha)
                {
                    System.IO.File.Delete(path);
                    return null;
                }
                return Decode(bytes, "cc_enhancer_" + Short(remote));
            }
            catch (Exception x)
            {
                Debug.Log("[CCNetcode] enhancer icon " + Short(remote)
                    + ": the copy on disk not read (" + x.GetType().Name
                    + "), fetching it");
                return null;
            }
        }

        private static void Save(Remote remote, byte[] bytes)
        {
            try
            {
                string path = DiskPath(remote);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string part = path + ".part";
                System.IO.File.WriteAllBytes(part, bytes);
                // File.Move refuses a name that is already taken, and the bytes
                // are exactly the file's, so the old one goes first.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                System.IO.File.Move(part, path);
            }
            catch (Exception x)
            {
                Debug.Log("[CCNetcode] enhancer icon " + Short(remote)
                    + ": not kept on disk (" + x.GetType().Name
                    + "), fetched again next time");
            }
        }

        // A site row for an enhancer: the address of its picture, and on a
        // dev build its name and text.
        public static void Row(object enhancer, object row)
        {
            if (rowsOff || enhancer == null || row == null) return;
            try
            {
                int id = EnhancerId(enhancer);
                if (id <= 0) return;
                string url = Text(row, Stand ? "icon_url_test" : "icon_url");
                if (url != null && ShaOf(url) == null)
                {
                    if (!badUrlSaid)
                    {
                        badUrlSaid = true;
                        Debug.LogWarning("[CCNetcode] enhancer icon " + id
                            + ": the site names an address that is not one of"
                            + " its assets, the default stays");
                    }
                    url = null;
                }
                string before;
                bool had = Urls.TryGetValue(id, out before);
                if (url == null) Urls.Remove(id); else Urls[id] = url;
                if (had && before != url) Release(before);
                if (!Stand) return;
                // A dev row that names a name or text means it; a look text
                // that lists "name" or "description" without one clears it.
                // The look text is searched as words.
                string name = Text(row, "display_name_test");
                string desc = Text(row, "description_test");
                string look = " " + (Text(row, "look_test_plain") ?? "") + " ";
                if (name != null) Admin(enhancer, ref nameField, "ccAdminName").SetValue(enhancer, name);
                else if (look.Contains(" name ")) Admin(enhancer, ref nameField, "ccAdminName").SetValue(enhancer, null);
                if (desc != null) Admin(enhancer, ref descField, "ccAdminDesc").SetValue(enhancer, desc);
                else if (look.Contains(" description ")) Admin(enhancer, ref descField, "ccAdminDesc").SetValue(enhancer, null);
            }
            catch (Exception x)
            {
                rowsOff = true;
                Debug.LogWarning("[CCNetcode] enhancer look off: " + x.GetType().Name
                    + " " + x.Message + "; the game's own icons and Main's texts"
                    + " stay");
            }
        }

        // What Row put under an id before goes once no id points at it; a
        // request still in flight for it is stopped.
        private static void Release(string url)
        {
            if (Urls.ContainsValue(url)) return;
            Remote remote;
            if (!Remotes.TryGetValue(url, out remote)) return;
            Remotes.Remove(url);
            if (remote.Request != null)
            {
                try { remote.Request.Abort(); } catch (Exception) { }
                Drop(remote);
            }
            if (remote.Texture != null) UnityEngine.Object.Destroy(remote.Texture);
            remote.Texture = null;
        }

        // EnhancerID, read through its uint getter and clamped to int.
        private static int EnhancerId(object enhancer)
        {
            Type type = enhancer.GetType();
            MethodInfo get;
            if (!IdGetters.TryGetValue(type, out get))
            {
                get = type.GetMethod("get_EnhancerID",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[0], null);
                if (get == null || get.ReturnType != typeof(uint))
                    throw new MissingMethodException(type.Name, "get_EnhancerID");
                IdGetters[type] = get;
            }
            uint id = (uint)get.Invoke(enhancer, null);
            return (int)Math.Min(int.MaxValue, id);
        }

        // One cell of the row: its Value, null on an empty one.
        private static string Text(object row, string key)
        {
            Type cells = row.GetType();
            if (rowType != cells)
            {
                rowItem = cells.GetMethod("get_Item",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(string) }, null);
                if (rowItem == null) throw new MissingMethodException(cells.Name, "get_Item(string)");
                rowValue = null; // belonged to the old row type's cells
                rowType = cells;
            }
            object cell = rowItem.Invoke(row, new object[] { key });
            if (cell == null) return null;
            if (rowValue == null || rowValue.DeclaringType == null
                || !rowValue.DeclaringType.IsAssignableFrom(cell.GetType()))
            {
                rowValue = cell.GetType().GetMethod("get_Value",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[0], null);
                if (rowValue == null || rowValue.ReturnType != typeof(string))
                    throw new MissingMethodException(cell.GetType().Name, "get_Value");
            }
            string text = rowValue.Invoke(cell, null) as string;
            return text != null && text.Length > 0 ? text : null;
        }

        // The enhancer's string field of that name, declared on its type or
        // one of its base types.
        private static FieldInfo Admin(object enhancer, ref FieldInfo field,
            string name)
        {
            if (field != null) return field;
            for (Type t = enhancer.GetType(); t != null && field == null; t = t.BaseType)
                field = t.GetField(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.FieldType != typeof(string))
                throw new MissingFieldException(enhancer.GetType().Name, name);
            return field;
        }

        public static void Texts(Hashtable table, string language)
        {
            if (textsOff || table == null) return;
            try
            {
                // The mod's own texts fill only keys the table leaves empty.
                foreach (var look in EnhancerArt.Texts)
                {
                    Put(table, "enhancer_" + look.Key + "_name", look.Value[0]);
                    Put(table, "enhancer_" + look.Key + "_desc", look.Value[1]);
                }
            }
            catch (Exception x)
            {
                textsOff = true;
                Debug.LogWarning("[CCNetcode] enhancer texts off: " + x.GetType().Name
                    + "; 211-217 show the site's texts only");
            }
        }

        private static void Put(Hashtable table, string key, string value)
        {
            string existing = table[key] as string;
            if (string.IsNullOrEmpty(existing)) table[key] = value;
        }
    }
}
