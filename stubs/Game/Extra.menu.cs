// Stands in for the game's menu pieces the runtime's menu and lobby hooks bind to: the lobby controller's connection
// state, the options' save and the shop's loader.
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

public partial class la
{
    bool loading;

    // The shop's weapons as the site lists them (weap.list rows: w_id and price; weap.upg the upgrades' prices, which
    // the runtime's workshop reads), asked once the menu opens; the runtime's workshop also reads the texts of the rows.
    public void Load()
    {
        if (loading || Weapons.Count > 0) return;
        loading = true;
        x request = new x(mp.SHOP_ITEMS_URL);
        request.p = x.a.Text;
        request.OnComplete += delegate(object body, x r)
        {
            loading = false;
            CCNetcodeRuntime.Workshop.Response(body, r.Url);
            fl weap = new fl(body as string).GetField("weap");
            fl list = weap == null ? null : weap.GetField("list");
            if (list == null || list.p != fl.a.ARRAY) return;
            for (int i = 0; i < list.Count; i++)
            {
                fl id = list[i].GetField("w_id"), price = list[i].GetField("price");
                if (id == null || id.p != fl.a.NUMBER) continue;
                mj w = new mj { WeaponID = (int)id.bmv };
                if (price != null && price.p == fl.a.NUMBER) w.Shop_Cost.TimePVCost = (uint)price.bmv;
                Weapons.Add(w);
            }
        };
        request.OnFail += delegate(object error, x r) { loading = false; };
        Ajax.Request(request);
    }
}
