/*
 * Records frames and the audio mix from a running battle, or only mutes the output. Attach creates
 * a persistent object when either the record folder or the mute flag is given. Its Update keeps an
 * AudioTap on every audio listener and marks the first enabled, active one as Active. The Start
 * coroutine, used only when recording, waits for a battle scene that has been loaded for 4 s,
 * starts the tap and writes JPEG frames paced to the target rate. After the set duration it writes
 * the times, wav and done files and quits.
 */
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;

/// <summary>
/// Headless capture helpers. -local-record DIR writes screen frames as JPEG files at a
/// fixed rate into a folder once a battle scene has settled for 4 s, together with the
/// frame times, start and done notes and the audio mix; quits after -local-record-sec.
/// -local-mute silences the output.
/// </summary>
public class ShortRecorder : MonoBehaviour
{
    string dir = "";
    float fps, sec;
    float tapAt;
    public static void Attach()
    {
        string dir = RecoveryBootstrap.Argument("-local-record", "");
        bool record = dir != "";
        bool mute = RecoveryBootstrap.Flag("-local-mute");
        // Mute-only runs still create the object, since the taps installed in Update are what
        // clear the output.
        if (!record && !mute) return;
        GameObject go = new GameObject("CCShortRecorder");
        UnityEngine.Object.DontDestroyOnLoad(go);
        ShortRecorder r = go.AddComponent<ShortRecorder>();
        r.dir = dir;
        AudioTap.Mute = mute;
        // Both values are clamped after parsing: an fps of 100 becomes 60, and a duration of 2 s
        // becomes 5.
        r.fps = Mathf.Clamp(float.Parse(RecoveryBootstrap.Argument("-local-record-fps", "25"), CultureInfo.InvariantCulture), 5f, 60f);
        r.sec = Mathf.Clamp(float.Parse(RecoveryBootstrap.Argument("-local-record-sec", "75"), CultureInfo.InvariantCulture), 5f, 600f);
        Debug.Log("[ContraRecovery] record: " + (record ? dir + " " + r.fps + " fps " + r.sec + " s" : "mute only"));
    }

    // Every scene other than the loaders and the main menu counts as battle.
    static bool Battle(string s)
    {
        return s != "" && s != "FirstLoading" && s != "MainMenu" && s != "Loader";
    }

    void Update()
    {
        // The listener scan runs at most twice a second of real time.
        if (Time.realtimeSinceStartup < tapAt) return; tapAt = Time.realtimeSinceStartup + .5f;
        // AddComponent on every listener live at activation time; only the active, enabled one is captured.
        try
        {
            AudioTap first = null;
            AudioListener[] ls = UnityEngine.Object.FindObjectsOfType<AudioListener>();
            foreach (AudioListener l in ls)
            {
                AudioTap t = l.GetComponent<AudioTap>();
                if (t == null) t = l.gameObject.AddComponent<AudioTap>();
                // If no listener is enabled and active, Active becomes null and no tap records.
                if (first == null && l.enabled && l.gameObject.activeInHierarchy) first = t;
            }
            AudioTap.Active = first;
        }
        catch { }
        // While capturing, the listener is held at full volume and unpaused.
        if (AudioTap.On) { if (AudioListener.volume < 1f) AudioListener.volume = 1f; if (AudioListener.pause) AudioListener.pause = false; }
    }

    IEnumerator Start()
    {
        if (dir == "") yield break;
        try { Directory.CreateDirectory(dir); } catch { }
        AudioTap.Rate = AudioSettings.outputSampleRate;
        StringBuilder times = new StringBuilder();
        Texture2D tex = null;
        float loadedAt = -1f;
        float startAt = -1f;
        float lastFrame = -1f;
        string lastScene = "";
        int frame = 0;
        while (true)
        {
            // Reading pixels after the frame has finished rendering captures the completed screen.
            yield return new WaitForEndOfFrame();
            Scene sceneObj = SceneManager.GetActiveScene();
            string scene = sceneObj.name;
            // Any scene change restarts the 4 s settle wait, but it does not reset the recording
            // start time or the frame count.
            if (scene != lastScene) { lastScene = scene; loadedAt = Time.realtimeSinceStartup; }
            if (!Battle(scene) || Time.realtimeSinceStartup - loadedAt < 4f) continue;
            float t0 = Time.realtimeSinceStartup;
            if (startAt < 0f)
            {
                startAt = t0;
                AudioTap.Begin();
                Debug.Log("[ContraRecovery] record: start in " + scene);
                File.WriteAllText(Path.Combine(dir, "start.txt"), DateTime.Now.ToString("HH:mm:ss.fff"));
            }
            if (t0 - startAt > sec)
            {
                AudioTap.On = false;
                File.WriteAllText(Path.Combine(dir, "times.txt"), times.ToString());
                try { AudioTap.WriteWav(Path.Combine(dir, "audio.wav")); }
                catch (Exception e) { Debug.Log("[ContraRecovery] record: audio " + e.Message); }
                File.WriteAllText(Path.Combine(dir, "done.txt"), frame + " frames, map " + scene + ", audio " + AudioTap.Seconds().ToString("F1") + " s");
                Debug.Log("[ContraRecovery] record: done " + frame + " frames, audio " + AudioTap.Seconds().ToString("F1") + " s");
                Application.Quit();
                yield break;
            }
            // Example: at 25 fps a frame is taken only once 0.04 s have passed since the last one.
            if (lastFrame >= 0f && t0 - lastFrame < 1f / fps) continue;
            lastFrame = t0;
            int w = Screen.width, h = Screen.height;
            // The texture is reallocated only when the screen size changes.
            if (tex == null || tex.width != w || tex.height != h) tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            File.WriteAllBytes(Path.Combine(dir, frame.ToString("D5") + ".jpg"), tex.EncodeToJPG(90));
            // Each line is the frame index and the milliseconds since start; for example, frame 3
            // at 0.125 s gives 3,125.
            times.Append(frame).Append(',').Append(((int)((t0 - startAt) * 1000)).ToString()).Append('\n');
            frame++;
        }
    }
}
