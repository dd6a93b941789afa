// Stands in for the game's menu pieces the runtime's menu and lobby hooks bind to: the lobby controller's connection
// state and the options' save.
using System;
using UnityEngine;

public partial class MainNetworkController
{
    // Connection from a join until its room or a refusal comes, Wait otherwise.
    public enum NetworkState { None, Connection, Wait }
    public NetworkState State = NetworkState.Wait;
}

public static partial class jb
{
    // The options window's OK: the game clears the saved options (the runtime keeps its own keys) and writes its own anew.
    public static void Save()
    {
        float sensivity = Sensivity, aim = AimSensitivity, fov = FpsFieldOfView, master = SoundVolumeMaster, music = SoundVolumeMusic, effect = SoundVolumeEffect;
        bool invert = InvertMouse, vsync = VSync, chat = EnableBattleChat;
        QualityLevel quality = QualityLevel;
        MouseModes mouse = MouseMode;
        CCNetcodeRuntime.Settings.DeleteAllButOurs();
        Sensivity = sensivity; AimSensitivity = aim; FpsFieldOfView = fov; SoundVolumeMaster = master; SoundVolumeMusic = music; SoundVolumeEffect = effect;
        InvertMouse = invert; VSync = vsync; EnableBattleChat = chat; QualityLevel = quality; MouseMode = mouse;
        PlayerPrefs.Save();
    }
}
