// Stands in for the game's battle chat (bk): its lines (each with the game's field names: gg nick, gh text, p channel,
// cd time, ce team), the static write and team flags, sending a line as event 155 and showing the ones the server sends.
// The runtime's chat (CCNetcodeRuntime.Chat) is called where the game calls it: it archives old lines, draws the
// open chat and its history, runs the input line and remembers what was sent.
using System.Collections;
using UnityEngine;

public partial class ChatLine
{
    public string gg = "", gh = "";
    public byte p = 253;
    public float cd;
    public short ce;
}

public partial class bk : MonoBehaviour
{
    public static bk Instance;
    public ArrayList Lines = new ArrayList();
    public static bool IsWrite { get; set; }
    public static bool IsTeam { get; set; }
    string typed = "";
    int openedFrame;

    public static bk get_Instance() { return Instance; }

    void Awake() { Instance = this; IsWrite = false; }

    public static void NewMessage(string text)
    {
        Debug.Log(text);
        if (Instance != null) Instance.Lines.Add(new ChatLine { gh = text, p = 246, cd = Time.time });
    }

    internal void Receive(Hashtable data)
    {
        if (data == null) return;
        string text = CCNetcodeRuntime.Chat.Masked(data[(byte)77] as string ?? "", data);
        byte channel = data[(byte)80] is byte ? (byte)data[(byte)80] : (byte)253;
        Lines.Add(new ChatLine { gg = data[(byte)85] as string ?? "", gh = text, p = channel, cd = Time.time, ce = data[(byte)84] is short ? (short)data[(byte)84] : (short)0 });
    }

    void Update()
    {
        if (!IsWrite && !cy.IsShow && Input.GetKeyDown(KeyCode.Return)) { IsWrite = true; typed = ""; openedFrame = Time.frameCount; }
    }

    void OnGUI()
    {
        CCNetcodeRuntime.Chat.Archive(Lines, 10f);
        Rect list = new Rect(10f, Screen.height - 260f, 420f, 200f);
        Rect input = CCNetcodeRuntime.Chat.InputArea(new Rect(10f, Screen.height - 50f, 420f, 24f));
        if (!CCNetcodeRuntime.Chat.DrawOpen(IsWrite, list, input, Lines))
        {
            GUILayout.BeginArea(list);
            foreach (ChatLine line in Lines)
            {
                GUILayout.BeginHorizontal();
                if (line.gg != "") CCNetcodeRuntime.Chat.Label(line.gg + ":", GUI.skin.label, null, 0);
                CCNetcodeRuntime.Chat.Label(line.gh, GUI.skin.label, null, 6);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndArea();
        }
        if (!IsWrite) return;
        GUILayout.BeginArea(input);
        Event e = Event.current;
        bool send = Time.frameCount > openedFrame && e != null && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.character == '\n');
        GUI.SetNextControlName("ChatField");
        typed = CCNetcodeRuntime.Chat.InputField(typed, 100, GUI.skin.textField, null);
        GUI.FocusControl("ChatField");
        GUILayout.EndArea();
        if (!send) return;
        if (typed.Trim().Length > 0)
        {
            Hashtable data = new Hashtable();
            data[(byte)77] = typed;
            data[(byte)80] = (byte)(IsTeam ? 249 : 253);
            if (js.Connection != null && js.Connection.Connected) js.Connection.Peer.Send(155, data);
            CCNetcodeRuntime.Chat.Remember(typed);
        }
        typed = "";
        IsWrite = false;
    }
}
