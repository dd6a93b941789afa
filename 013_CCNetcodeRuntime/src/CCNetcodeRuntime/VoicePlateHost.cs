/*
 * Takes over a voice client component and draws its own list of who is talking. Attach binds the
 * client's update and local-name methods. Once the client has started and the local player is not
 * talking, LateUpdate disables the client and Update calls its update method in its place. Each
 * LateUpdate, Look rebuilds the shown list from speaker components on child objects, and OnGUI
 * draws that list on repaint. An exception, or the client being re-enabled from elsewhere, marks a
 * fault and hands the client back enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public sealed class VoicePlateHost : MonoBehaviour
    {
        /// <summary>
        /// The taken-over client. While it is disabled, Unity stops calling its own Update and
        /// OnGUI.
        /// </summary>
        private Behaviour _client;
        private Action _update;
        private Func<string> _localName;
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<Row> _shown = new List<Row>();
        private readonly Row _local = new Row();
        private readonly Row _more = new Row();
        private readonly GUIContent _probe = new GUIContent();
        /// <summary>
        /// Speaker count last written into the overflow row. Starting at -1 makes the first
        /// overflow always set its text.
        /// </summary>
        private int _moreCount = -1;
        private bool _taken;
        private bool _faulted;
        private bool _reported;
        private bool _localOn;

        /// <summary>
        /// Cached state for one speaker component: delegates bound to it once, its last name and
        /// team, and the measured label text and width.
        /// </summary>
        private sealed class Row
        {
            internal Component Speaker;
            internal Func<Texture2D, int, bool> Visible;
            internal Func<string> Name;
            internal Func<int> Actor;
            internal Func<int> Auth;
            internal string Source;
            internal GUIStyle MeasuredWith;
            internal float Width;
            internal float Heard;
            internal int Team;
            internal int Uid;
            internal bool Seen;
            internal readonly GUIContent Text = new GUIContent();
            /// <summary>
            /// A negative value forces Draw to cut and measure the text again. Rename resets it
            /// whenever the name changes.
            /// </summary>
            internal float CutFor = -1f;
            /// <summary>
            /// Time after which the name and team are asked for again. At -1 the first pass always
            /// asks.
            /// </summary>
            internal float AskAt = -1f;
        }

        internal static VoicePlateHost Attach(GameObject root, Component client)
        {
            // Both delegates are built before the component is added. If binding throws, no host
            // is left on the object.
            Action update = (Action)Delegate.CreateDelegate(
                typeof(Action), client, VoicePlate.UpdateMethod);
            Func<string> localName = (Func<string>)Delegate.CreateDelegate(
                typeof(Func<string>), client, VoicePlate.LocalNameMethod);

            VoicePlate.LocalTalking(client);

            VoicePlateHost host = root.AddComponent<VoicePlateHost>();

            // Turns off the layout pass, since OnGUI only uses fixed rectangles.
            host.useGUILayout = false;
            host._client = (Behaviour)client;
            host._update = update;
            host._localName = localName;
            return host;
        }

        private void Update()
        {
            // Runs the client's update only while this host owns the client and the client is
            // disabled. After Give re-enables the client, it updates itself again.
            if (_taken && _client != null && !_client.enabled) _update();
        }

        private void LateUpdate()
        {
            if (_client == null || _update == null) return;
            try
            {
                // Once faulted, the host never takes the client again. A fault caught below
                // therefore gives the client back on the next LateUpdate through the !on branch.
                bool on = !VoicePlate.Off && !_faulted;

                if (!_taken)
                {
                    if (on && _client.enabled && Started()
                        && !VoicePlate.LocalTalking(_client)) Take();
                }
                else if (!on)
                {
                    Give();
                }
                else if (_client.enabled)
                {
                    Fault("VoiceClient was enabled from outside");
                    Give();
                }
                if (_taken) Look();
            }
            catch (Exception e)
            {
                Fault(e.GetType().Name + ": " + e.Message);
            }
        }

        private bool Started()
        {
            object start = VoicePlate.StartAt.GetValue(_client);
            // The client counts as started only when the field holds a float greater than zero. A
            // missing field or another type means not started.
            return start is float && (float)start > 0;
        }

        private void Take()
        {
            _client.enabled = false;
            _taken = true;
            if (_reported) return;
            _reported = true;
            Debug.Log("[CCNetcode] voice plate: game look, VoiceClient's OnGUI is off and its Update runs from the plate");
        }

        private void Give()
        {
            _taken = false;
            _shown.Clear();
            _localOn = false;
            if (_client != null) _client.enabled = true;
        }

        private void Fault(string why)
        {
            _faulted = true;
            VoicePlate.Broken = true;
            VoicePlate.Stock(why);
        }

        private void OnDisable()
        {
            if (_taken) Give();
        }

        private void OnDestroy()
        {
            if (_taken) Give();
            _client = null;
            _update = null;
            _localName = null;
            _rows.Clear();
            _shown.Clear();
        }

        private void Look()
        {
            float now = Time.realtimeSinceStartup;

            _shown.Clear();
            // Rows are marked unseen here. Any row still unseen after the scan belongs to a
            // speaker that is gone, and is dropped further down.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Seen = false;

            Transform parent = transform;

            for (int i = 0; i < parent.childCount; i++)
            {
                Component sp = parent.GetChild(i).GetComponent(VoicePlate.Speaker);
                if (sp == null) continue;

                Row row = RowOf(sp);
                row.Seen = true;
                // A speaker whose delegate returns false is kept in the cache but not shown.
                if (!row.Visible(null, -1)) continue;

                row.Heard = VoicePlate.LastPacket(sp);
                // Only speakers heard within the last second are shown. With now = 10.0, a packet
                // at 8.7 is 1.3 s old, so that speaker is skipped.
                if (now - row.Heard > 1f) continue;

                // The name and team are refreshed at most every half second, or right away for a
                // new row that has no name yet.
                if (now >= row.AskAt || row.Source == null)
                {
                    row.AskAt = now + 0.5f;
                    Rename(row, row.Name());
                    row.Team = VoicePlate.Team(row.Actor());
                }

                Show(row);
            }

            // Walks backwards so that RemoveAt does not skip the row after each one removed.
            for (int i = _rows.Count - 1; i >= 0; i--)
                if (!_rows[i].Seen) _rows.RemoveAt(i);

            _localOn = VoicePlate.LocalTalking(_client);
            if (!_localOn) return;

            string name = _localName();
            // An empty local name falls back to "You".
            Rename(_local, string.IsNullOrEmpty(name) ? "You" : name);
        }

        private void Show(Row row)
        {
            // Rows with a positive id are merged so each id appears once, keeping the one heard
            // most recently. Rows with an id of zero or less are always added.
            row.Uid = row.Auth();
            if (row.Uid > 0)
            {
                for (int i = 0; i < _shown.Count; i++)
                {
                    if (_shown[i].Uid != row.Uid) continue;
                    if (_shown[i].Heard >= row.Heard) return;
                    _shown.RemoveAt(i);
                    break;
                }
            }
            _shown.Add(row);
        }

        private static void Rename(Row row, string name)
        {
            // An unchanged name keeps the cached cut text and width.
            if (string.Equals(name, row.Source, StringComparison.Ordinal)) return;
            row.Source = name;
            row.CutFor = -1;
        }

        private Row RowOf(Component speaker)
        {
            for (int i = 0; i < _rows.Count; i++)
                if (object.ReferenceEquals(_rows[i].Speaker, speaker)) return _rows[i];

            Row row = new Row();

            row.Speaker = speaker;
            // Each speaker's delegates are bound once when its row is created, and reused while
            // the component is still found by reference.
            row.Visible = (Func<Texture2D, int, bool>)Delegate.CreateDelegate(
                typeof(Func<Texture2D, int, bool>), speaker, VoicePlate.DrawIconMethod);
            row.Name = (Func<string>)Delegate.CreateDelegate(
                typeof(Func<string>), speaker, VoicePlate.NameMethod);
            row.Actor = (Func<int>)Delegate.CreateDelegate(
                typeof(Func<int>), speaker, VoicePlate.ActorMethod);
            row.Auth = (Func<int>)Delegate.CreateDelegate(
                typeof(Func<int>), speaker, VoicePlate.AuthMethod);
            _rows.Add(row);
            return row;
        }

        private void OnGUI()
        {
            // Depth is set before the early returns so the plate always draws above GUI at higher
            // depth.
            GUI.depth = -10000;

            if (!_taken || _faulted) return;

            Event ev = Event.current;
            // Only the Repaint event draws, which avoids doing the layout work for input events.
            if (ev == null || ev.type != EventType.Repaint) return;

            int talking = _shown.Count + (_localOn ? 1 : 0);
            if (talking == 0) return;

            Color color = GUI.color;
            Color content = GUI.contentColor;

            try
            {
                VoicePlate.Style();

                // With Screen.height = 600, 600 * 0.18 = 108, which stays inside 82..108 and gives
                // a top of 108. Rows then follow every 26 px below it.
                float height = Mathf.Round(Mathf.Clamp(Screen.height * 0.18f, 82f, 108f));
                float widest = Mathf.Round(Mathf.Clamp(Screen.width * 0.36f, 168f, 320f));

                // Number of 26 px rows that fit below the top. For 600 px this is floor((600 - 108
                // - 8) / 26) = 18, and it is never less than 1.
                int fit = Mathf.Max(1, Mathf.FloorToInt((Screen.height - height - 8f) / 26f));

                // On overflow, one slot is kept for a "+N" row. With 20 talking and 18 fitting, 17
                // rows are drawn plus "+3". With only 1 fitting, no rows are drawn, just "+N".
                int shown = talking <= fit ? talking : fit - 1;
                GUI.contentColor = Color.white;
                for (int i = 0; i < shown; i++)
                {
                    // The local player's row comes after every remote row, so it is the first to
                    // go into the overflow count.
                    bool local = i >= _shown.Count;
                    Row row = local ? _local : _shown[i];
                    GUIStyle style = local ? VoicePlate.Local
                        : row.Team == 1 ? VoicePlate.Red
                        : row.Team == 2 ? VoicePlate.Blue : VoicePlate.Plain;

                    Draw(row, style, local, height + i * 26f, widest);
                }

                if (shown < talking)
                {
                    int many = talking - shown;
                    if (many != _moreCount)
                    {
                        _moreCount = many;
                        Rename(_more, "+" + many.ToString(CultureInfo.InvariantCulture));
                    }
                    Draw(_more, VoicePlate.Plain, false, height + shown * 26f, widest);
                }
            }
            catch (Exception e) { Fault(e.GetType().Name + ": " + e.Message); }
            finally
            {
                // The GUI colors are put back even after a fault, so later OnGUI code keeps its
                // own colors.
                GUI.color = color;
                GUI.contentColor = content;
            }
        }

        private void Draw(Row row, GUIStyle style, bool local, float y, float widest)
        {
            float cap = VoicePlate.Cap(local);
            float inner = 32 + cap;

            // The text is cut and measured again only when the available width or the style object
            // changes. Rename forces this by setting CutFor to -1.
            if (row.CutFor != widest || !object.ReferenceEquals(row.MeasuredWith, style))
            {
                string source = string.IsNullOrEmpty(row.Source) ? "Voice" : row.Source.Trim();

                row.Text.text = VoicePlate.Cut(source, style, widest - inner, _probe);
                // The plate width is the text width plus padding, rounded up and kept between 64
                // and widest.
                row.Width = Mathf.Clamp(Mathf.Ceil(inner + style.CalcSize(row.Text).x), 64f, widest);
                row.CutFor = widest;
                row.MeasuredWith = style;
            }

            GUI.color = Color.white;
            VoicePlate.DrawLine(y, row.Width, local);

            GUI.color = local ? style.normal.textColor : VoicePlate.Orange;
            GUI.DrawTexture(new Rect(5, y + 4, 16, 16), VoicePlate.Glyph);
            GUI.color = Color.white;

            float lx = 5 + 16 + 5;
            // The label starts just right of the 16 px glyph, at 5 + 16 + 5 = 26.
            GUI.Label(new Rect(lx, y, row.Width - inner + 1, 24), row.Text, style);
        }

        /// <summary>
        /// One-line status of the host for diagnostic output, checking the fault first, then the
        /// takeover state.
        /// </summary>
        internal string Describe()
        {
            if (_faulted) return "the module's own plate (fault, see the warning above)";
            if (!_taken)
            {
                if (VoicePlate.Off) return "the module's own plate (voiceplate off)";
                if (!Started()) return "waiting for the module's Start";
                return "game look from the next frame";
            }
            return "game look, " + _rows.Count + " speaker(s), " + _shown.Count
                + " shown, local " + (_localOn ? "talking" : "quiet");
        }
    }
}
