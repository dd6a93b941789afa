/*
 * Binds a set of game members by reflection and exposes them through static delegates and wrapper
 * methods. Bind looks up required static property accessors, static and instance methods and
 * static fields on several game types, failing on the first mismatch with a short description of
 * it. It then binds the optional voice members through BindVoice. Fields that hold a MethodInfo,
 * FieldInfo or delegate stay null until Bind reaches them, so the wrappers below should only be
 * used after Bind has returned null. Key rows are indices into two parallel name arrays, and each
 * row pairs an enum value with a static KeyCode field.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Binds the game's own options panel by reflection. The properties bound
    // here are the game's own settings: mouse sensitivity, key bindings,
    // graphics quality, volume and field of view. A value set here is the value
    // the game's options panel edits.
    //
    // The panel's OK and Reset run the game's own handlers (clickOK /
    // clickReset) on the panel object.
    internal static class SettingsGame
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so lookups reach private game
        /// members; Static and Instance then filter on IsStatic themselves.
        /// </summary>
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Each delegate wraps a static accessor, so every call reads or writes the live value
        /// rather than a copy taken at bind time.
        /// </summary>
        internal static Func<float> Sensitivity;
        internal static Func<float> Aim;
        internal static Func<float> Fov;
        internal static Func<float> Master;
        internal static Func<float> Music;
        internal static Func<float> Effects;
        internal static Action<float> SetSensitivity;
        internal static Action<float> SetAim;
        internal static Action<float> SetFov;
        internal static Action<float> SetMaster;
        internal static Action<float> SetMusic;
        internal static Action<float> SetEffects;
        internal static Func<bool> Invert;
        internal static Func<bool> VSync;
        internal static Func<bool> Mute;
        internal static Func<bool> BattleChat;
        internal static Action<bool> SetInvert;
        internal static Action<bool> SetVSync;
        internal static Action<bool> SetMute;
        internal static Action<bool> SetBattleChat;
        /// <summary>
        /// Bound from a static setter on OptionPopup, so it takes no panel object, unlike Ok and
        /// Cancel.
        /// </summary>
        internal static Action<bool> SetShow;
        internal static Action<bool> HoverEnable;
        internal static Func<QualityLevel> Quality;
        internal static Action<QualityLevel> SetQuality;
        internal static Action ApplyFov;
        internal static Action ResetKeys;
        internal static Func<string, string> Text;
        internal static Func<KeyCode, string> KeyName;
        // The voice module's microphone handlers; null where they are absent.
        internal static Action VoiceCapture;
        internal static Action VoiceSave;
        // The voice module's audio device block; null where it is absent.
        internal static Action VoiceBlock;

        /// <summary>
        /// Does not depend on Bind; it is 23, so valid rows for Key, SetKey and ActionName run from
        /// 0 to 22.
        /// </summary>
        internal static int KeyCount { get { return ActionNames.Length; } }

        // Null on success, else the first member that did not resolve.
        internal static string Bind()
        {
            // Each result is checked against null below except script, which is passed to
            // BindVoice, where its absence only drops the audio block.
            var jb = Game.Find("jb");
            var op = Game.Find("OptionPopup");
            var hover = Game.Find("GUIHover");
            var lt = Game.Find("lt");
            var ls = Game.Find("ls");
            var loca = Game.Find("LanguageManager");
            var pm = Game.Find("PlayerManager");
            var ccm = Game.Find("CharacterCameraManager");
            var script = Game.Find("CCVoiceOptionsNative");

            // All eight types are required, and the returned text does not say which one was
            // missing.
            if (jb == null || op == null || hover == null || lt == null || ls == null ||
                loca == null || pm == null || ccm == null)
                return "a game type";
            // Values of this nested enum identify key actions for SetButton and the second
            // ToDisplayString overload; its type is only known at run time.
            var action = ls.GetNestedType("a", Any);
            if (action == null || !action.IsEnum)
                return "ls.a";

            // Static and Instance throw MissingMemberException whose message is the owner's Name,
            // a dot and the member name. CreateDelegate and Enum.Parse throw ArgumentException on
            // a mismatch. Both are turned into the returned string, and anything assigned before
            // the failure keeps its value.
            try
            {
                // jb — the option properties.
                Sensitivity = GetFloat(jb, "get_Sensivity");
                // The lookup strings must match the game's member names exactly as spelled.
                SetSensitivity = SetFloat(jb, "set_Sensivity");
                Aim = GetFloat(jb, "get_AimSensitivity");
                SetAim = SetFloat(jb, "set_AimSensitivity");
                Invert = GetBool(jb, "get_InvertMouse");
                SetInvert = SetBool(jb, "set_InvertMouse");
                // QualityLevel has no typed helper, so Get and Set are called directly with the
                // delegate type to build.
                Quality = (Func<QualityLevel>)Get(
                    typeof(Func<QualityLevel>),
                    jb, "get_QualityLevel", typeof(QualityLevel));
                SetQuality = (Action<QualityLevel>)Set(
                    typeof(Action<QualityLevel>),
                    jb, "set_QualityLevel", typeof(QualityLevel));
                VSync = GetBool(jb, "get_VSync");
                SetVSync = SetBool(jb, "set_VSync");
                Fov = GetFloat(jb, "get_FpsFieldOfView");
                SetFov = SetFloat(jb, "set_FpsFieldOfView");
                BattleChat = GetBool(jb, "get_EnableBattleChat");
                SetBattleChat = SetBool(jb, "set_EnableBattleChat");
                Master = GetFloat(jb, "get_SoundVolumeMaster");
                SetMaster = SetFloat(jb, "set_SoundVolumeMaster");
                Music = GetFloat(jb, "get_SoundVolumeMusic");
                SetMusic = SetFloat(jb, "set_SoundVolumeMusic");
                Effects = GetFloat(jb, "get_SoundVolumeEffect");
                SetEffects = SetFloat(jb, "set_SoundVolumeEffect");
                Mute = GetBool(jb, "get_SoundIsMute");
                SetMute = SetBool(jb, "set_SoundIsMute");
                ApplyFov = (Action)Delegate.CreateDelegate(
                    typeof(Action),
                    Static(jb, "ApplyFpsFovToLocalPlayer", Type.EmptyTypes, typeof(void)));
                // The mouse mode is an enum, read and written as its number.
                _mouseMode = jb.GetMethod("get_MouseMode", Any, null, Type.EmptyTypes, null);
                if (_mouseMode == null || !_mouseMode.IsStatic || !_mouseMode.ReturnType.IsEnum)
                    return "jb.get_MouseMode";
                _mouseModeType = _mouseMode.ReturnType;
                // Static throws unless the setter takes exactly that same enum type.
                _setMouseMode = Static(jb, "set_MouseMode", new[] { _mouseModeType }, typeof(void));

                // OptionPopup — show/hide, and the panel's OK and Reset handlers.
                SetShow = SetBool(op, "set_Show");
                // Kept as instance MethodInfos because they must run on the popup object that the
                // caller passes to Ok and Cancel.
                _ok = Instance(op, "clickOK");
                _cancel = Instance(op, "clickReset");

                // GUIHover — hover enable.
                HoverEnable = SetBool(hover, "set_Enable");

                // lt — the key bindings.
                ResetKeys = (Action)Delegate.CreateDelegate(
                    typeof(Action),
                    Static(lt, "ResetDefault", Type.EmptyTypes, typeof(void)));
                // Stays a MethodInfo because its first parameter is the run-time enum, for which
                // no typed delegate can be declared; it must return bool.
                _setButton = Static(lt, "SetButton", new[] { action, typeof(KeyCode) }, typeof(bool));
                // The parameter type array picks the KeyCode overload of ToDisplayString; the next
                // line picks the enum overload of the same name.
                KeyName = (Func<KeyCode, string>)Delegate.CreateDelegate(
                    typeof(Func<KeyCode, string>),
                    Static(lt, "ToDisplayString", new[] { typeof(KeyCode) }, typeof(string)));
                _actionName = Static(lt, "ToDisplayString", new[] { action }, typeof(string));
                // Both arrays are indexed by row in ActionNames order, so row 0 pairs Forward with
                // field cxh and row 14 pairs Zoom with bbj.
                Actions = new object[ActionNames.Length];
                _keyFields = new FieldInfo[ActionNames.Length];
                for (var i = 0; i < ActionNames.Length; i++)
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for a name
                    // the enum lacks, which the catch below returns as the message.
                    Actions[i] = Enum.Parse(action, ActionNames[i]);
                    var field = ls.GetField(KeyFieldNames[i], Any);
                    // Key reads these with GetValue(null), so each must be static and exactly of
                    // type KeyCode.
                    if (field == null || !field.IsStatic || field.FieldType != typeof(KeyCode))
                        return "ls." + KeyFieldNames[i];
                    _keyFields[i] = field;
                }

                // LanguageManager — the localized text.
                Text = (Func<string, string>)Delegate.CreateDelegate(
                    typeof(Func<string, string>),
                    Static(loca, "GetText", new[] { typeof(string) }, typeof(string)));

                // PlayerManager / CharacterCameraManager — character quality.
                _playerManager = Static(pm, "get_Instance", Type.EmptyTypes, pm);
                // Looked up directly rather than through Instance, so the return type is not
                // checked; the combined test below covers the static and null cases.
                _pmQuality = pm.GetMethod(
                    "SetCharacterQuality",
                    Any,
                    null,
                    new[] { typeof(QualityLevel) },
                    null);
                _cameraManager = ccm.GetField("Instance", Any);
                _ccmQuality = ccm.GetMethod(
                    "SetCharacterQuality",
                    Any,
                    null,
                    new[] { typeof(QualityLevel) },
                    null);
                // A single check guards all three members, so a missing
                // CharacterCameraManager.Instance field is also reported as SetCharacterQuality.
                if (_pmQuality == null || _pmQuality.IsStatic ||
                    _cameraManager == null || !_cameraManager.IsStatic ||
                    _ccmQuality == null || _ccmQuality.IsStatic)
                    return "SetCharacterQuality";
            }
            catch (MissingMemberException member)
            {
                return member.Message;
            }
            catch (ArgumentException member)
            {
                return member.Message;
            }

            // Only reached once every required member has resolved; an early return above leaves
            // the voice delegates as they were.
            BindVoice(script);
            return null;
        }

        // The microphone handlers and the audio device block. Bound separately so
        // a missing voice module costs those and nothing else.
        private static void BindVoice(Type native)
        {
            // Cleared first so that a repeated bind cannot keep delegates from an earlier one.
            VoiceBlock = null;
            VoiceSave = null;
            VoiceCapture = null;

            // The audio block lives on CCVoiceOptionsNative; null when that type
            // is missing.
            var block = native != null
                ? native.GetMethod("DrawAudioBlock", Any, null, Type.EmptyTypes, null)
                : null;
            // Only a static DrawAudioBlock is used; otherwise VoiceBlock stays null.
            if (block != null && block.IsStatic)
                VoiceBlock = (Action)Delegate.CreateDelegate(typeof(Action), block);

            try
            {
                // Null where the voice type is absent, so both handlers stay null.
                var voice = Game.Foreign("CCVoice.Runtime", "CCVoice.Runtime")
                         ?? Game.Find("CCVoice.Runtime");
                if (voice == null)
                    return;
                var capture = voice.GetMethod(
                    "CaptureOptionsInput", BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                var save = voice.GetMethod(
                    "SaveOptionsFromPlayerPrefs", BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                // The handlers are bound as a pair, so if either is missing neither is set.
                if (capture == null || save == null)
                    return;
                VoiceCapture = (Action)Delegate.CreateDelegate(typeof(Action), capture);
                VoiceSave = (Action)Delegate.CreateDelegate(typeof(Action), save);
            }
            catch (Exception exc)
            {
                // If the second CreateDelegate throws, VoiceCapture may already be set, so both
                // are cleared to keep the pair consistent.
                VoiceSave = null;
                VoiceCapture = null;
                // The failure is only logged; Bind still returns null.
                UnityEngine.Debug.LogWarning(
                    "[CCNetcode] settings: the voice options keep the module's own rows ("
                    + exc.GetType().Name + ": " + exc.Message + ")");
            }
        }

        internal static int MouseMode()
        {
            // The boxed enum is converted through its underlying value, so a member whose
            // underlying value is 2 yields 2.
            return Convert.ToInt32(_mouseMode.Invoke(null, null));
        }

        internal static void SetMouseMode(int value)
        {
            // Enum.ToObject accepts any int, including one with no named member, and nothing here
            // checks the range.
            _setMouseMode.Invoke(null, new object[] { Enum.ToObject(_mouseModeType, value) });
        }

        internal static KeyCode Key(int row)
        {
            // Reads the current static field each time; a row outside 0 to KeyCount minus 1 throws
            // IndexOutOfRangeException.
            return (KeyCode)_keyFields[row].GetValue(null);
        }

        internal static void SetKey(int row, KeyCode key)
        {
            // Passes the boxed enum value for the row together with the key, matching SetButton's
            // two parameters in order.
            _setButton.Invoke(null, new[] { Actions[row], (object)key });
        }

        internal static string ActionName(int row)
        {
            // Falls back to the enum identifier when the game returns null or a non-string, so row
            // 0 would then give "Forward".
            return _actionName.Invoke(null, new[] { Actions[row] }) as string
                ?? ActionNames[row];
        }

        // The panel's own OK and Reset handlers, run on the panel object.
        internal static void Ok(object popup) { _ok.Invoke(popup, null); }

        /// <summary>
        /// Runs the panel's clickReset handler.
        /// </summary>
        internal static void Cancel(object popup) { _cancel.Invoke(popup, null); }

        internal static void CharacterQuality(QualityLevel level)
        {
            // The player manager is preferred. Because the variable is typed UnityEngine.Object,
            // Unity's null comparison also treats a destroyed object as absent.
            var playerManager = _playerManager.Invoke(null, null) as UnityEngine.Object;
            if (playerManager != null)
            {
                _pmQuality.Invoke(playerManager, new object[] { level });
                return;
            }
            // Used only when there is no live player manager; if neither object exists, the call
            // does nothing.
            var camera = _cameraManager.GetValue(null) as UnityEngine.Object;
            if (camera != null)
                _ccmQuality.Invoke(camera, new object[] { level });
        }

        /// <summary>
        /// These four helpers fix the delegate type and the value type so the calls in Bind stay
        /// short.
        /// </summary>
        private static Func<float> GetFloat(Type owner, string name)
        {
            return (Func<float>)Get(typeof(Func<float>), owner, name, typeof(float));
        }

        private static Action<float> SetFloat(Type owner, string name)
        {
            return (Action<float>)Set(typeof(Action<float>), owner, name, typeof(float));
        }

        private static Func<bool> GetBool(Type owner, string name)
        {
            return (Func<bool>)Get(typeof(Func<bool>), owner, name, typeof(bool));
        }

        private static Action<bool> SetBool(Type owner, string name)
        {
            return (Action<bool>)Set(typeof(Action<bool>), owner, name, typeof(bool));
        }

        /// <summary>
        /// A getter must be static, take no parameters and return exactly the value type; for
        /// example, a double getter does not match float.
        /// </summary>
        private static Delegate Get(Type kind, Type owner, string name, Type value)
        {
            return Delegate.CreateDelegate(kind, Static(owner, name, Type.EmptyTypes, value));
        }

        /// <summary>
        /// A setter must be static, take exactly one parameter of the value type and return void.
        /// </summary>
        private static Delegate Set(Type kind, Type owner, string name, Type value)
        {
            return Delegate.CreateDelegate(
                kind, Static(owner, name, new[] { value }, typeof(void)));
        }

        /// <summary>
        /// Overloads are told apart by the args array, and a null result, a non-static method or
        /// any return type other than the exact one all raise the same MissingMemberException.
        /// </summary>
        private static MethodInfo Static(Type owner, string name, Type[] args, Type result)
        {
            var method = owner.GetMethod(name, Any, null, args, null);
            if (method == null || !method.IsStatic || method.ReturnType != result)
                throw new MissingMemberException(owner.Name + "." + name);
            return method;
        }

        // An instance method without arguments, run on the panel's own object.
        private static MethodInfo Instance(Type owner, string name)
        {
            // Requires an instance method with no parameters that returns void.
            var method = owner.GetMethod(name, Any, null, Type.EmptyTypes, null);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMemberException(owner.Name + "." + name);
            return method;
        }

        // The names of the ls.a actions in row order; the KeyCodes are the ls
        // fields of the same row.
        private static readonly string[] ActionNames =
        {
            "Forward", "Backward", "LeftStrafe", "RightStrafe", "Crouch", "Jump",
            "Weapon1", "Weapon2", "Weapon3", "Weapon4", "Weapon5", "Weapon6", "Weapon7",
            "Fire1", "Zoom", "Reload", "Enhancer1", "Enhancer2", "QuickChange",
            "Taunt1", "Taunt2", "Taunt3", "ScreenShot",
        };

        /// <summary>
        /// Must stay the same length and order as ActionNames, since row i's KeyCode field is
        /// KeyFieldNames[i]; reordering either array pairs actions with the wrong keys.
        /// </summary>
        private static readonly string[] KeyFieldNames =
        {
            "cxh", "cxi", "cxj", "cxk", "cxm", "cxl", "cxn", "cxo", "cxp", "cxq", "cxr",
            "cxs", "cxt", "cxw", "bbj", "cye", "cyc", "cyd", "cxx", "cxy", "cxz", "cya", "cyb",
        };

        /// <summary>
        /// Boxed values of the run-time action enum, one per row, built by Bind for SetKey and
        /// ActionName.
        /// </summary>
        internal static object[] Actions;
        private static FieldInfo[] _keyFields;
        /// <summary>
        /// These cached members are null until Bind assigns them, and the wrappers above
        /// dereference them without checking.
        /// </summary>
        private static MethodInfo _mouseMode;
        private static MethodInfo _setMouseMode;
        private static MethodInfo _setButton;
        private static MethodInfo _actionName;
        private static MethodInfo _ok;
        private static MethodInfo _cancel;
        private static MethodInfo _playerManager;
        private static MethodInfo _pmQuality;
        private static MethodInfo _ccmQuality;
        private static FieldInfo _cameraManager;
        private static Type _mouseModeType;
    }
}
