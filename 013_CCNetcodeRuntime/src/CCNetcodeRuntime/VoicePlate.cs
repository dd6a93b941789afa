/*
 * Replaces the voice module's speaker plate through reflection. Tick retries Bind about once a
 * second until the voice runtime's types appear. Bind checks the shape of every needed member and
 * the client assembly's MD5 against a fixed list, and Tick then attaches a VoicePlateHost to the
 * runtime's GameObject. A shape mismatch, an unlisted build or an exception in Tick sets Broken
 * for good and records one reason through Stock, which Report shows later. Style builds the row
 * textures, text styles and speaker glyph once, and DrawLine, Cap and Cut draw, measure and
 * shorten rows from that shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;

namespace CCNetcodeRuntime
{
    internal static class VoicePlate
    {
        /// <summary>
        /// The flat fill for the local player's row when the kill feed's local line texture cannot
        /// be used.
        /// </summary>
        internal static readonly Color Orange = new Color(0.929f, 0.62f, 0.137f, 1f);
        /// <summary>
        /// DrawLine draws every row background at this height.
        /// </summary>
        internal const float RowHeight = 24f;
        internal const float RowPitch = 26f;
        internal const int GlyphSize = 16;
        internal const float PadLeft = 5f;
        internal const float GlyphGap = 5f;
        internal const float PadRight = 6f;
        internal const float MinWidth = 64f;
        internal const float RefreshSeconds = 0.5f;
        internal const float QuietSeconds = 1f;

        /// <summary>
        /// Bind assigns these handles only after all of its shape checks and the build check pass,
        /// so a non-null value here means the member was found with the expected type.
        /// </summary>
        internal static Type Speaker;
        internal static MethodInfo UpdateMethod;
        internal static MethodInfo LocalNameMethod;
        internal static MethodInfo DrawIconMethod;
        internal static MethodInfo NameMethod;
        internal static MethodInfo ActorMethod;
        internal static MethodInfo AuthMethod;
        internal static FieldInfo StartAt;
        /// <summary>
        /// Field readers compiled by EmitRead. They take the component as a plain Component and
        /// cast it inside, so passing another type throws.
        /// </summary>
        internal static Func<Component, bool> LocalTalking;
        internal static Func<Component, float> LastPacket;

        /// <summary>
        /// Command sets Off. Broken is set by a failed Bind or an exception in Tick, and once true
        /// Tick returns at once on every later call.
        /// </summary>
        internal static bool Off;
        internal static bool Broken;

        /// <summary>
        /// Bind accepts the client assembly only if the lowercase hex MD5 of its file appears in
        /// this list.
        /// </summary>
        private static readonly string[] CheckedBuilds = new string[]
        {
            "9ce38f153ca2b122f0da39ad0604ad8b",
            "0ddbbd4c9f8074f8040363a6cc60fad6",
            "41973d3a283279c1a66521f630adee7a",
        };

        /// <summary>
        /// Private binding state. _nextBind holds the realtime before which Tick does not try Bind
        /// again. _stockWhy keeps the first reason Stock received.
        /// </summary>
        private static FieldInfo _root;
        private static Type _client;
        private static bool _bound;
        private static float _nextBind;
        private static VoicePlateHost _host;
        private static string _stockWhy;
        private static bool _styled;
        private static bool _fellBack;

        /// <summary>
        /// Filled by Style. LineFlat and LocalFlat are true when a 1x1 fill replaced the missing
        /// skin texture, which changes how DrawLine and Cap treat it.
        /// </summary>
        internal static Texture2D Line;
        internal static Texture2D LocalLine;
        internal static Texture2D Glyph;
        internal static bool LineFlat;
        internal static bool LocalFlat;
        internal static GUIStyle Red;
        internal static GUIStyle Blue;
        internal static GUIStyle Plain;
        internal static GUIStyle Local;

        /// <summary>
        /// Reflection handles for Team, looked up once on its first call with a positive actor id.
        /// </summary>
        private static bool _teamBound;
        private static MethodInfo _players;
        private static MethodInfo _team;
        private static FieldInfo _playerList;

        internal static void Tick()
        {
            // If the host compares equal to null, for example a destroyed Unity object, this
            // stores a true null, so the check below lets a new host attach.
            if (_host == null)
            {
                _host = null;
            }

            // With a live host there is nothing to do, so attaching happens at most once per host.
            if (Broken || _host != null)
            {
                return;
            }

            try
            {
                if (!_bound)
                {
                    float now = Time.realtimeSinceStartup;
                    // Bind runs at most once per second of real time until it succeeds. For
                    // example, a failure at 10.2 s blocks retries until 11.2 s.
                    if (now < _nextBind)
                    {
                        return;
                    }

                    _nextBind = now + 1f;
                    // A false result either means the runtime type is not loaded yet, and the next
                    // second retries, or that Broken is now set.
                    if (!Bind())
                    {
                        return;
                    }
                }

                // GetValue(null) reads the field as a static one, with no instance.
                GameObject runtime = _root.GetValue(null) as GameObject;
                if (runtime == null)
                {
                    return;
                }

                // The runtime object may exist before the client component is added, so a missing
                // component simply waits for a later Tick.
                Component client = runtime.GetComponent(_client);
                if (client == null)
                {
                    return;
                }

                _host = VoicePlateHost.Attach(runtime, client);
            }
            catch (Exception ex)
            {
                // Any failure while binding or attaching turns the takeover off for the session,
                // and the voice module keeps its own plate.
                Broken = true;
                Stock(ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool Bind()
        {
            // Only the absence of the runtime type leaves _bound false. Every later outcome is
            // final, because Bind never runs again.
            Type module = TabMenu.VoiceType("CCVoice.Runtime");
            if (module == null)
            {
                return false;
            }

            _bound = true;

            Type client = TabMenu.VoiceType("CCVoice.VoiceClient");
            Type speaker = TabMenu.VoiceType("CCVoice.CCVoiceSpeaker");
            FieldInfo root = module.GetField("root", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo update = null;
            MethodInfo localName = null;
            MethodInfo drawIcon = null;
            MethodInfo name = null;
            MethodInfo actor = null;
            MethodInfo auth = null;
            MethodInfo gui = null;
            FieldInfo heard = null;
            FieldInfo startAt = null;
            FieldInfo sent = null;

            if (client != null)
            {
                update = client.GetMethod("Update", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                gui = client.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                localName = client.GetMethod("GetLocalDisplayName", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                heard = client.GetField("localPushToTalk", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                startAt = client.GetField("networkStartAt", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (speaker != null)
            {
                drawIcon = speaker.GetMethod("DrawIcon", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Texture2D), typeof(int) }, null);
                name = speaker.GetMethod("SafeDisplayName", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                PropertyInfo actorProperty = speaker.GetProperty("ActorId", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                actor = actorProperty != null ? actorProperty.GetGetMethod(true) : null;
                PropertyInfo authProperty = speaker.GetProperty("AuthId", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                auth = authProperty != null ? authProperty.GetGetMethod(true) : null;
                sent = speaker.GetField("lastActivityAt", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }

            // Each missing or mismatched member adds a space and its name. Two failures give, for
            // example, " VoiceClient.Update VoiceClient.OnGUI". Members are checked only when
            // their owning type was found, so a missing class is reported once.
            string missing = "";
            if (root == null || root.FieldType != typeof(GameObject))
            {
                missing += " Runtime.root";
            }

            if (client == null || !typeof(Behaviour).IsAssignableFrom(client))
            {
                missing += " VoiceClient";
            }

            if (client != null && (update == null || update.ReturnType != typeof(void)))
            {
                missing += " VoiceClient.Update";
            }

            if (client != null && gui == null)
            {
                missing += " VoiceClient.OnGUI";
            }

            if (client != null && (localName == null || localName.ReturnType != typeof(string)))
            {
                missing += " VoiceClient.GetLocalDisplayName";
            }

            if (client != null && (heard == null || heard.FieldType != typeof(bool)))
            {
                missing += " VoiceClient.localPushToTalk";
            }

            if (client != null && (startAt == null || startAt.FieldType != typeof(float)))
            {
                missing += " VoiceClient.networkStartAt";
            }

            if (speaker == null || !typeof(Component).IsAssignableFrom(speaker))
            {
                missing += " CCVoiceSpeaker";
            }

            if (speaker != null && (drawIcon == null || drawIcon.ReturnType != typeof(bool)))
            {
                missing += " CCVoiceSpeaker.DrawIcon";
            }

            if (speaker != null && (name == null || name.ReturnType != typeof(string)))
            {
                missing += " CCVoiceSpeaker.SafeDisplayName";
            }

            if (speaker != null && (actor == null || actor.ReturnType != typeof(int)))
            {
                missing += " CCVoiceSpeaker.ActorId";
            }

            if (speaker != null && (auth == null || auth.ReturnType != typeof(int)))
            {
                missing += " CCVoiceSpeaker.AuthId";
            }

            // lastActivityAt must also be an instance field, because EmitRead emits ldfld on a
            // cast instance.
            if (speaker != null && (sent == null || sent.IsStatic || sent.FieldType != typeof(float)))
            {
                missing += " CCVoiceSpeaker.lastActivityAt";
            }

            if (missing.Length > 0)
            {
                Broken = true;
                Stock("not found or of another shape:" + missing);
                return false;
            }

            // The shape checks passed, but the member bodies are only accepted for listed builds.
            // "without a file" is never in the list, so an assembly with no file location fails
            // here.
            string build = BuildOf(client);
            if (Array.IndexOf(CheckedBuilds, build) < 0)
            {
                Broken = true;
                Stock("build " + build + " is not the one the takeover was checked against");
                return false;
            }

            // The field types were checked above as bool and float, which matches the delegate
            // return types EmitRead needs for CreateDelegate.
            LocalTalking = (Func<Component, bool>)EmitRead(client, heard, typeof(Func<Component, bool>));
            LastPacket = (Func<Component, float>)EmitRead(speaker, sent, typeof(Func<Component, float>));

            // The shared fields are assigned only here, after every check, so a rejected bind
            // leaves them all null.
            _root = root;
            _client = client;
            Speaker = speaker;
            UpdateMethod = update;
            LocalNameMethod = localName;
            DrawIconMethod = drawIcon;
            NameMethod = name;
            ActorMethod = actor;
            AuthMethod = auth;
            StartAt = startAt;
            return true;
        }

        // The hash of the assembly file on disk.
        private static string BuildOf(Type type)
        {
            // An assembly loaded without a file has an empty Location, which leads to the marker
            // string instead of a hash.
            string path = type.Assembly.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return "without a file";
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(File.ReadAllBytes(path));
                char[] text = new char[hash.Length * 2];
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, high nibble first. For example,
                    // 0xA3 gives 'a' then '3', so a 16-byte MD5 gives 32 characters.
                    text[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                    text[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0x0f];
                }

                return new string(text);
            }
        }

        // A delegate that reads an instance field of another assembly's class,
        // compiled with visibility checks skipped so class and field can be private.
        private static Delegate EmitRead(Type owner, FieldInfo field, Type func)
        {
            // The method takes a Component and returns the field's own type, and the final true
            // skips visibility checks. It is owned by this module.
            DynamicMethod method = new DynamicMethod("CCNetcodeVoiceRead", field.FieldType, new Type[] { typeof(Component) }, typeof(VoicePlate).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Castclass throws InvalidCastException when the component is not of the owner type,
            // instead of reading a wrong field.
            il.Emit(OpCodes.Castclass, owner);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return method.CreateDelegate(func);
        }

        internal static void Stock(string why)
        {
            // Only the first reason is kept and logged. Later failures neither overwrite it nor
            // repeat the warning.
            if (_stockWhy != null)
            {
                return;
            }

            _stockWhy = why;
            Debug.LogWarning("[CCNetcode] voice plate: the voice module draws its own plate (" + why + ")");
        }

        internal static bool Command(object[] args)
        {
            // args[1] is the optional mode, and without it the command only reports. The mode is
            // trimmed and lowercased, so " OFF " counts as off.
            if (args.Length > 1 && args[1] != null)
            {
                string mode = args[1].ToString().Trim().ToLowerInvariant();
                if (mode == "off" || mode == "0")
                {
                    Off = true;
                }
                else if (mode == "on" || mode == "1")
                {
                    Off = false;
                }
                else
                {
                    // An unknown mode prints usage and returns without a report.
                    Debug.Log("[CCNetcode] voice plate: \"voiceplate\" says which plate is drawn, \"voiceplate off\" / \"voiceplate on\" switches the game look.");
                    return false;
                }
            }

            // The result is false on every path.
            Debug.Log(Report());
            return false;
        }

        internal static string Report()
        {
            string head = "[CCNetcode] voice plate " + (Off ? "off" : "on");
            // A live host takes precedence, then a recorded fallback reason, then the waiting
            // message.
            if (_host != null)
            {
                return head + ": " + _host.Describe();
            }

            if (_stockWhy != null)
            {
                return head + ": the module's own plate (" + _stockWhy + ")";
            }

            return head + ": voice module not running yet";
        }

        // The player's team by actor id, 0 when it is not known.
        internal static int Team(int actorId)
        {
            // Non-positive ids return 0 without touching reflection.
            if (actorId <= 0)
            {
                return 0;
            }

            try
            {
                if (!_teamBound)
                {
                    // The flag is set before the lookups, so a failed bind is tried and warned
                    // about only once, and every later call returns 0 at the check below.
                    _teamBound = true;
                    Type managerType = Game.Find("PlayerManager");
                    Type playerType = Game.Find("CombatPlayer");
                    _players = managerType != null ? managerType.GetMethod("get_Instance", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
                    _playerList = managerType != null ? managerType.GetField("Players", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                    _team = playerType != null ? playerType.GetMethod("get_Team", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
                    if (_players == null || _playerList == null || _team == null)
                    {
                        Debug.LogWarning("[CCNetcode] voice plate: player teams not bound, every nick in the default colour");
                    }
                }

                if (_players == null || _playerList == null || _team == null)
                {
                    return 0;
                }

                // get_Instance is invoked as a static getter with no target.
                UnityEngine.Object manager = _players.Invoke(null, null) as UnityEngine.Object;
                if (manager == null)
                {
                    return 0;
                }

                IDictionary players = _playerList.GetValue(manager) as IDictionary;
                // The players map is read through the non-generic IDictionary indexer with the
                // boxed actor id. A missing entry or a non-Unity value leads to 0.
                UnityEngine.Object player = players != null ? players[actorId] as UnityEngine.Object : null;
                if (player == null)
                {
                    return 0;
                }

                // Convert.ToInt32 turns an enum or other integral team value into its number. Any
                // exception along the way is caught and gives 0.
                return Convert.ToInt32(_team.Invoke(player, null), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static void Style()
        {
            // Setting the flag first means Style runs at most once, even if it throws partway.
            if (_styled)
            {
                return;
            }

            _styled = true;

            // The kill feed's own backgrounds and text styles.
            GUISkin graphics = Plaque.Skin("GUI/Skins/BattleBackgound");
            GUISkin text = Plaque.Skin("GUI/Skins/BattleText");

            // Each missing or unusable background is replaced below by a 1x1 fill, and the
            // matching Flat flag records the replacement.
            Line = Background(graphics, "fragLine");
            LocalLine = Background(graphics, "fragLineLocal");
            LineFlat = Line == null;
            LocalFlat = LocalLine == null;
            if (LineFlat)
            {
                Line = Fill(new Color(0.149f, 0.145f, 0.133f, 0.85f));
            }

            if (LocalFlat)
            {
                LocalLine = Fill(Orange);
            }

            // When the skin style is missing, Text uses a 14-point label with the colour given
            // here.
            Red = Text(text, "fragRed", new Color(0.902f, 0.416f, 0.361f, 1f));
            Blue = Text(text, "fragBlue", new Color(0.361f, 0.659f, 0.902f, 1f));
            Plain = Text(text, "fragDefault", new Color(0.859f, 0.859f, 0.859f, 1f));
            Local = Text(text, "fragLocal", new Color(0.145f, 0.141f, 0.122f, 1f));
            // Text's fallback reads GUI.skin, which Unity only allows inside OnGUI, so Style has
            // to be called from there.
            Glyph = BuildGlyph(GlyphSize);
            if (_fellBack)
            {
                Debug.LogWarning("[CCNetcode] voice plate: a kill feed style was not found, plain look for part of the plate");
            }
        }

        private static Texture2D Background(GUISkin skin, string name)
        {
            GUIStyle style = skin != null ? skin.FindStyle(name) : null;
            Texture2D texture = style != null ? style.normal.background : null;
            // At least two columns are required because DrawLine mirrors width - 1 columns and
            // stretches the last one, so a one-column texture would leave nothing to mirror.
            if (texture != null && texture.width >= 2 && texture.height > 0)
            {
                return texture;
            }

            _fellBack = true;
            return null;
        }

        // A text style copied from the game's own, without padding, margins,
        // fixed size or background.
        private static GUIStyle Text(GUISkin skin, string name, Color fallback)
        {
            GUIStyle source = skin != null ? skin.FindStyle(name) : null;
            GUIStyle style;
            if (source != null)
            {
                // The copy is edited below, so the game's skin style itself is left unchanged.
                style = new GUIStyle(source);
            }
            else
            {
                _fellBack = true;
                style = new GUIStyle(GUI.skin.label);
                style.fontSize = 14;
                style.normal.textColor = fallback;
            }

            // These settings force one unwrapped, clipped, vertically centred line with no box
            // around it, so rows lay out from the text size alone.
            style.richText = false;
            style.wordWrap = false;
            style.clipping = TextClipping.Clip;
            style.alignment = TextAnchor.MiddleLeft;
            style.padding = new RectOffset(0, 0, 0, 0);
            style.margin = new RectOffset(0, 0, 0, 0);
            style.fixedWidth = 0;
            style.fixedHeight = 0;
            style.normal.background = null;
            return style;
        }

        private static Texture2D Fill(Color colour)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            texture.SetPixel(0, 0, colour);
            texture.Apply();
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene
            // saves and unloads.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        // A speaker on a transparent square, 8x8 coverage samples per pixel
        // across a body, a cone and two small waves.
        private static Texture2D BuildGlyph(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color[] pixels = new Color[size * size];
            // The glyph is designed on a 22-unit square. For size 16 the scale is 1.375, so pixel
            // 5 covers design units 6.875 to 8.25.
            float scale = 22f / size;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int covered = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            // 64 sample points sit at the centres of an 8x8 grid inside the pixel.
                            // The pixel's alpha is the covered share, so 48 hits give alpha 0.75
                            // and produce anti-aliased edges.
                            if (InGlyph((x + (j + 0.5f) / 8f) * scale, (y + (i + 0.5f) / 8f) * scale))
                            {
                                covered++;
                            }
                        }
                    }

                    // Design y grows downward but texture rows start at the bottom, so rows are
                    // written flipped. The colour is white so the draw colour can tint the glyph.
                    pixels[(size - 1 - y) * size + x] = new Color(1f, 1f, 1f, covered / 64f);
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static bool InGlyph(float x, float y)
        {
            // The body is a rectangle from the left edge to x 3.6, spanning y 8 to 13.9.
            if (x <= 3.6f && y >= 8f && y <= 13.9f)
            {
                return true;
            }

            if (x >= 4.9f && x <= 10.8f)
            {
                // The cone widens linearly between x 4.9 and 10.8. Its top falls from 8 to 3.2 and
                // its bottom rises from 13.9 to 18.8, so at x 7.85 (u 0.5) it covers y 5.6 to
                // 16.35.
                float u = (x - 4.9f) / 5.9f;
                if (y >= 8f - 4.8f * u && y <= 13.9f + 4.9f * u)
                {
                    return true;
                }
            }

            float dx = x - 11.2f;
            float dy = y - 11f;
            // The waves exist only to the right of centre (11.2, 11), inside a wedge where |dy| is
            // at most 1.28 times dx.
            if (dx <= 0f || Mathf.Abs(dy) > dx * 1.28f)
            {
                return false;
            }

            float radius = Mathf.Sqrt(dx * dx + dy * dy);
            // Two rings around that centre make the waves, one with radius 2.8 to 5.2 and one with
            // radius 7.2 to 9.6.
            return (radius >= 2.8f && radius <= 5.2f) || (radius >= 7.2f && radius <= 9.6f);
        }

        // The background across a row: the texture mirrored at the right end,
        // its last column stretched over what is left to the left of it.
        internal static void DrawLine(float y, float width, bool local)
        {
            Texture2D line = local ? LocalLine : Line;
            // A flat fill has no shape, so it is stretched over the whole row.
            if (local ? LocalFlat : LineFlat)
            {
                GUI.DrawTexture(new Rect(0f, y, width, RowHeight), line);
                return;
            }

            float source = line.width;
            // For a 64-pixel texture on a 200-pixel row, segment is 63 and fill is 137. On a
            // 40-pixel row, segment is 40 and nothing is stretched.
            float segment = Mathf.Min(source - 1f, width);
            float fill = width - segment;
            if (fill > 0f)
            {
                // A zero-width UV rectangle at the centre of the last texel stretches that single
                // column across the fill area.
                GUI.DrawTextureWithTexCoords(new Rect(0f, y, fill, RowHeight), line, new Rect((source - 0.5f) / source, 0f, 0f, 1f));
            }

            // The negative UV width mirrors the texture, so texture column 0 ends up at the row's
            // right end and the column at segment/source meets the stretched part.
            GUI.DrawTextureWithTexCoords(new Rect(fill, y, segment, RowHeight), line, new Rect(segment / source, 0f, -segment / source, 1f));
        }

        // The width of a row's background texture before it stretches; the
        // flat fallback uses the plain right margin.
        internal static float Cap(bool local)
        {
            if (local ? LocalFlat : LineFlat)
            {
                return PadRight;
            }

            // This equals DrawLine's largest segment, source width minus one.
            return (local ? LocalLine : Line).width - 1f;
        }

        // The game's own rendering is trusted to decide whether a name fits;
        // the cut runs from the end to the first point that does fit.
        internal static string Cut(string name, GUIStyle style, float width, GUIContent probe)
        {
            probe.text = name;
            // The full name is returned unchanged when it already fits.
            if (style.CalcSize(probe).x <= width)
            {
                return name;
            }

            // Prefixes shrink one character at a time from length - 1 down to 1, so the first one
            // that fits is the longest.
            for (int i = name.Length - 1; i > 0; i--)
            {
                // A cut right after a high surrogate would split a surrogate pair, so that length
                // is skipped.
                if (char.IsHighSurrogate(name[i - 1]))
                {
                    continue;
                }

                // Trailing spaces are dropped before the ellipsis, so "Ann Lee" cut after the
                // space becomes "Ann...". The shared probe keeps the last text it tried.
                probe.text = name.Substring(0, i).TrimEnd() + "...";
                if (style.CalcSize(probe).x <= width)
                {
                    return probe.text;
                }
            }

            // Returned when even one character with the ellipsis is too wide, or when the name is
            // a single character that does not fit.
            return "...";
        }
    }
}
