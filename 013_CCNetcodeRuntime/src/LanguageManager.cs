/*
 * Maps text to localized strings by hash. Each language pack is a line-based text file of key|text
 * pairs, parsed into a dictionary keyed by int hash. The static constructor loads one fixed pack
 * as the default table, then loads the selected or system language into a separate current table.
 * TranslateHash looks in the current table, then the default table, then texts added through
 * AddBuiltInText. Pack files are read from Unity Resources and then from embedded assembly
 * resources, and the chosen language code is kept in SecurePrefs so SetLanguage can reload and
 * notify registered callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Res.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

// 自动加载语言包
internal partial class LanguageManager
{
    /// <summary>
    /// Order matters: updatedCallbacks and currentTexts must exist before any load, because
    /// LoadLanguageFile parses into currentTexts.
    /// </summary>
    static LanguageManager()
    {
        updatedCallbacks = new List<Action>();
        currentTexts = new Dictionary<int, string>();

        #region 加载默认语言资源
        // If this fixed pack cannot be read, LoadLanguageFile returns false without parsing, and
        // defaultTexts ends up as the empty dictionary created just above.
        LoadLanguageFile(扸.唎);
        defaultTexts = currentTexts;
        #endregion

        #region 加载当前语言资源
        // A fresh dictionary here is what keeps defaultTexts intact: defaultTexts still points at
        // the one just filled, and ParseLanguage and ReloadLanguage clear currentTexts in place.
        currentTexts = new Dictionary<int, string>();
        ReloadLanguage();
        #endregion
    }

    /// <summary>
    /// Only read by LoadLanguageFile: when true, pack files come from embedded resources alone and
    /// Resources is skipped.
    /// </summary>
    private static bool useAssemblyOnly = false;
    // 内置语言
    internal static Dictionary<int, string> builtInTexts;
    // 默认语言
    internal static Dictionary<int, string> defaultTexts;
    // 当前语言
    internal static Dictionary<int, string> currentTexts;
    // 语言更新回调
    internal static List<Action> updatedCallbacks;

    /// <summary>
    /// Read on each access rather than cached, so GetSystemLanguageCode reflects the current
    /// Application.systemLanguage value.
    /// </summary>
    private static SystemLanguage CurrentSystemLanguage
    {
        get
        {
            return Application.systemLanguage;
        }
    }

    // update user's语言 prefs
    private static void SavePref(string _key, string value)
    {
        // Saving right after the write flushes PlayerPrefs to storage at once instead of waiting
        // for a later save.
        SecurePrefs.SetString(_key, value);
        SecurePrefs.Save();
    }

    // read user's语言 prefs
    private static string LoadPref(string _key)
    {
        return SecurePrefs.GetString(_key);
    }


    // 当前系统语言
    internal static string GetSystemLanguageCode()
    {
        // Starts with the same code used for English and Unknown, so that is also the result when
        // the culture fallback below yields nothing.
        string result = 扸.哔;
        #region 完整语言名称匹配
        switch (CurrentSystemLanguage)
        {
            case SystemLanguage.English:
                result = 扸.哔;
                break;
            case SystemLanguage.Russian:
                result = 扸.哕;
                break;
            case SystemLanguage.Afrikaans:
                result = 扸.哖;
                break;
            case SystemLanguage.Arabic:
                result = 扸.哗;
                break;
            case SystemLanguage.Basque:
                result = 扸.哘;
                break;
            case SystemLanguage.Belarusian:
                result = 扸.哙;
                break;
            case SystemLanguage.Bulgarian:
                result = 扸.哚;
                break;
            case SystemLanguage.Catalan:
                result = 扸.哛;
                break;
            case SystemLanguage.Chinese:
                result = 扸.哜;
                break;
            case SystemLanguage.Czech:
                result = 扸.哝;
                break;
            case SystemLanguage.Danish:
                result = 扸.哞;
                break;
            case SystemLanguage.Dutch:
                result = 扸.哟;
                break;
            case SystemLanguage.Estonian:
                result = 扸.哠;
                break;
            case SystemLanguage.Faroese:
                result = 扸.員;
                break;
            case SystemLanguage.Finnish:
                result = 扸.哢;
                break;
            case SystemLanguage.French:
                result = 扸.哣;
                break;
            case SystemLanguage.German:
                result = 扸.哤;
                break;
            case SystemLanguage.Greek:
                result = 扸.哥;
                break;
            case SystemLanguage.Hebrew:
                result = 扸.哦;
                break;
            case SystemLanguage.Hungarian:
                result = 扸.哧;
                break;
            case SystemLanguage.Icelandic:
                result = 扸.哨;
                break;
            case SystemLanguage.Indonesian:
                result = 扸.哩;
                break;
            case SystemLanguage.Italian:
                result = 扸.哪;
                break;
            case SystemLanguage.Japanese:
                result = 扸.哫;
                break;
            case SystemLanguage.Korean:
                result = 扸.哬;
                break;
            case SystemLanguage.Latvian:
                result = 扸.哭;
                break;
            case SystemLanguage.Lithuanian:
                result = 扸.哮;
                break;
            case SystemLanguage.Norwegian:
                result = 扸.哯;
                break;
            case SystemLanguage.Polish:
                result = 扸.哰;
                break;
            case SystemLanguage.Portuguese:
                result = 扸.哱;
                break;
            case SystemLanguage.Romanian:
                result = 扸.哲;
                break;
            case SystemLanguage.SerboCroatian:
                result = 扸.哳;
                break;
            case SystemLanguage.Slovak:
                result = 扸.哴;
                break;
            case SystemLanguage.Slovenian:
                result = 扸.哵;
                break;
            case SystemLanguage.Spanish:
                result = 扸.哶;
                break;
            case SystemLanguage.Swedish:
                result = 扸.哷;
                break;
            case SystemLanguage.Thai:
                result = 扸.哸;
                break;
            case SystemLanguage.Turkish:
                result = 扸.哹;
                break;
            case SystemLanguage.Ukrainian:
                result = 扸.哺;
                break;
            case SystemLanguage.Unknown:
                result = 扸.哔;
                break;
            case SystemLanguage.Vietnamese:
                result = 扸.哻;
                break;
            default:
                // Languages without a case above fall back to the .NET current culture; the
                // invariant culture has an empty Name, which the check after the switch turns into
                // the English-case code.
                result = System.Globalization.CultureInfo.CurrentCulture.Name; // zh-CN en-US
                result = result?.Split('-')[0];// zh en
                break;
        }
        #endregion
        if (string.IsNullOrEmpty(result))
        {
            result = 扸.哔;
        }

        return result;
    }

    /// <summary>
    /// Add built-in language pack
    /// </summary>
    /// <param name="_lang">language pack in text</param>
    internal static void AddBuiltInText(string _lang)
    {
        #region Add preset language to language list
        // Created lazily because the static constructor never allocates this table, so
        // TranslateHash must tolerate it being null.
        if (builtInTexts == null)
        {
            builtInTexts = new Dictionary<int, string>();
        }

        // The key is the hash of the whole text and the value is the text itself, so Translate on
        // this exact string returns it unchanged when neither the current nor the default pack
        // overrides it; adding the same text twice keeps one entry.
        builtInTexts[(int)ComputeHash(_lang)] = _lang;
        #endregion
    }

    // 查找语言
    internal static string Translate(string s)
    {
        // The uint hash is reinterpreted as int, matching the keys ParseLanguage stores; hashes
        // with the top bit set become negative ints.
        return TranslateHash((int)ComputeHash(s));
    }
    // get 语言hash
    internal static int GetHash(string s)
    {
        return (int)ComputeHash(s);
    }

    // 用HASH查找语言 优先级：当前语言>默认语言>内置配置
    internal static string TranslateHash(int s)
    {
        // Zero is reserved as no key; ComputeHash returns 123 for null or empty input, so only a
        // non-empty string whose hash happens to be zero lands here.
        if (s == 0)
        {
            return null;
        }

        //当前语言优先
        if (currentTexts != null && currentTexts.ContainsKey(s))
        {
            return currentTexts[s];
        }
        //默认语言次之
        if (defaultTexts != null && defaultTexts.ContainsKey(s))
        {
            return defaultTexts[s];
        }
        //内置语言在后
        if (builtInTexts != null && builtInTexts.ContainsKey(s))//是否存在
        {
            return builtInTexts[s];//选语言答案
        }
        return null;
    }

    internal static bool SetLanguage(string lang_text)
    {
        // The value is stored as the selected language code; ReloadLanguage then builds pack file
        // names from it.
        SavePref(扸.哼, lang_text);
        ReloadLanguage();
        // Callbacks run from last registered to first; walking backward lets a callback remove
        // itself from updatedCallbacks during the loop without skipping the rest. The method
        // returns true even if no pack was found.
        for (int i = updatedCallbacks.Count - 1; i >= 0; --i)
        {
            updatedCallbacks[i]();
        }
        return true;
    }
    // get selected language 
    internal static string GetSelectedLanguage()
    {
        // An empty stored value means no explicit choice, so the system language code is reported
        // instead; nothing is written back.
        string result = LoadPref(扸.哼);
        if (string.IsNullOrEmpty(result))
        {
            result = GetSystemLanguageCode();
        }
        return result;
    }
    // 获取支持的语言列表
    internal static string[] GetSupportedLanguages()
    {
        var list = new List<string>();
        // Any failure while reading embedded names is swallowed so the Resources scan below still
        // runs.
        try
        {
            //从程序集资源中获取所有语言文件
            string[] names = EmbeddedResources.GetResourceNames(null);
            if (names != null)
            {
                foreach (var name in names)
                {
                    string path = name;
                    // A name qualifies when it contains the 扸.哽 prefix and ends with the 扸.哾
                    // suffix; the text between the last prefix and the suffix becomes the code.
                    // The 扸.哿 entry is skipped here because it is inserted at the front at the
                    // end.
                    int k = path.LastIndexOf(扸.哽);
                    if (k >= 0 && path.EndsWith(扸.哾))
                    {
                        string tmp = path.Substring(k + (扸.哽).Length);
                        if (tmp.EndsWith(扸.哾))
                        {
                            tmp = tmp.Substring(0, tmp.Length - (扸.哾).Length);
                        }
                        if (!list.Contains(tmp) && tmp != 扸.哿)
                        {
                            list.Add(tmp);
                        }
                    }
                }
            }
        }
        catch
        {
        }

        // 遍历语言列表
        for (char i = 'A'; i <= 'Z'; i++)
        {
            // Probes all 676 two-uppercase-letter codes from AA to ZZ with Resources.Load, first
            // plain and then with the 扸.唀 suffix; the suffixed form is only tried when the plain
            // one is absent, so each code is listed once. This costs up to 1352 loads per call.
            for (char j = 'A'; j <= 'Z'; j++)
            {
                var ss = i.ToString() + j.ToString();
                if (Resources.Load(扸.哽 + ss) != null)
                {
                    if (!list.Contains(ss))
                    {
                        list.Add(ss);
                    }
                }
                else if (Resources.Load(扸.哽 + ss + 扸.唀) != null)
                {
                    if (!list.Contains(ss + 扸.唀))
                    {
                        list.Add(ss + 扸.唀);
                    }
                }
            }
        }
        // Sorting happens before the insert so the 扸.哿 entry always sits at index 0 whatever its
        // sort order.
        list.Sort();
        list.Insert(0, 扸.哿);

        return list.ToArray();
    }
    // add updated_callback
    internal static void AddUpdatedCallback(Action _Action)
    {
        // FindCallback compares with delegate equality, so registering another delegate for the
        // same method and target is ignored.
        if (FindCallback(_Action) == null)
        {
            updatedCallbacks.Add(_Action);
        }
    }
    // remove updated_callback
    internal static void RemoveUpdatedCallback(Action _Action)
    {
        // Removes the stored instance found by delegate equality, so a freshly created delegate
        // for the same method and target can unregister the original.
        Action taget = FindCallback(_Action);
        if (taget != null)
        {
            updatedCallbacks.Remove(taget);
        }
    }
    // 解析语言包文本
    internal static bool ParseLanguage(string lang_text)
    {
        // The table is cleared before the null check, so a null input leaves currentTexts empty
        // and returns false; TranslateHash then falls through to defaultTexts.
        if (currentTexts == null)
        {
            currentTexts = new Dictionary<int, string>();
        }
        else
        {
            currentTexts.Clear();
        }

        if (lang_text == null)
        {
            return false;
        }

        // Splitting on both characters turns each CRLF into an extra empty entry, which the
        // blank-line check below skips.
        var lines = lang_text.Split(new char[] { '\r', '\n' });
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line) || line.StartsWith(扸.唁))
            {
                continue;
            }

            int _findIndex = -1;
            // The scan starts at index 1, so a '|' in the first position never separates; the
            // first '|' not preceded by a backslash splits key from text. Example: for A\|B|x the
            // bar at index 2 is escaped, the one at index 4 splits, giving key A\|B and text x.
            for (int i = 1; i < line.Length; i++)
            {
                if (line[i] == '|' && line[i - 1] != '\\')
                {
                    _findIndex = i;
                    break;
                }
            }
            // Lines without a separator carry no entry and are dropped.
            if (_findIndex == -1)
            {
                continue;
            }
            if (_findIndex == line.Length)
            {
                continue;
            }

            //1、检测HASH
            var name = line.Substring(0, _findIndex);
            // The three replacements apply only to the text after the separator, in this order;
            // the key is handled separately below.
            string text = line.Substring(_findIndex + 1).Replace(扸.唂, 扸.唃).Replace(扸.唄, 扸.唅).Replace(扸.唆, 扸.唇);
            //尝试将hash 字符转换
            int hash = 0;
            // A key made only of hex digits is taken as the hash itself, e.g. key 1A2B stores
            // under 6699, and FFFFFFFF under -1, matching the int cast of ComputeHash. A word key
            // such as face is also read as hex.
            if (int.TryParse(name, NumberStyles.HexNumber, null, out hash))
            {
                //语言关键词，用于语言脚本调取本地化信息使用
                currentTexts[hash] = text;
            }
            else
            {
                //2、如果不是hash 按原文计算hash
                hash = GetHash(name.Replace(扸.唈, 扸.唉));
                // Later lines overwrite earlier ones with the same hash, in both branches.
                currentTexts[hash] = text;
            }
        }

        return true;
    }
    // 加载本地化资源
    internal static Object LoadAsset(string ab)
    {
        // Loads as UnityEngine.Object, so an asset of any type under the language-marked path
        // matches.
        return LoadAsset(ab, typeof(Object));
    }
    // 加载本地化资源
    internal static Object LoadAsset(string _path, Type systemTypeInstance)
    {
        Object asset = null;
        // The outer loop tries every language variant without a suffix first, and only then the
        // same variants with 扸.唀 appended.
        string[] _extends = { "", 扸.唀 };
        foreach (var extend in _extends)
        {
            // The stored code is read again on each pass of the loop; both passes see the same
            // value.
            string lang = LoadPref(扸.哼);
            //本地化是否指定语言
            if (!string.IsNullOrEmpty(lang))
            {
                //指定语言 so加载指定语言
                asset = Resources.Load(_path + 扸.唊 + lang + extend, systemTypeInstance);
                if (asset != null)
                {
                    return asset;
                }

                //如果是支持多端，检测语言名字
                if (lang.Contains(扸.唊))
                {
                    //获得主语言 es-415--》es es-ES--》es
                    string mainlang = lang.Split('-')[0].Trim();
                    asset = Resources.Load(_path + 扸.唊 + mainlang + extend, systemTypeInstance);
                    if (asset != null)
                    {
                        return asset;
                    }
                }
            }
            else
            {
                //无指定语言 加载当前系统语言
                asset = Resources.Load(_path + 扸.唊 + GetSystemLanguageCode() + extend, systemTypeInstance);
                if (asset != null)
                {
                    return asset;
                }
            }
        }

        //兜底 找默认无语言标记
        if (asset == null)
        {
            // When no language-marked asset exists, the bare path is loaded so unlocalized assets
            // still resolve; this can still return null.
            asset = Resources.Load(_path, systemTypeInstance);
        }

        return asset;
    }
    /// <summary>
    /// 加载本地化资源
    /// </summary>
    /// <typeparam name="T">out parameters</typeparam>
    /// <param name="_path">language file path relative to asset folder without suffix.</param>
    /// <returns>the language asset file</returns>
    internal static T LoadAsset<T>(string _path) where T : UnityEngine.Object
    {
        // Resources.Load with typeof(T) returns only assets of that type, so the cast yields the
        // asset or null.
        return (T)(object)LoadAsset(_path, typeof(T));
    }
    // 加载语言包
    internal static void ReloadLanguage()
    {
        // Clears the current table first; LoadLanguageFile only parses, and so refills it, when a
        // file was actually read, so failed attempts leave it empty for the next candidate.
        if (currentTexts == null)
        {
            currentTexts = new Dictionary<int, string>();
        }
        else
        {
            currentTexts.Clear();
        }
        string _lang = LoadPref(扸.哼);
        //存在自定义语言吗？
        if (!string.IsNullOrEmpty(_lang))
        {
            //1、加载指定语言文件
            if (LoadLanguageFile(扸.哽 + _lang))
            {
                return;
            }

            //2、检查区分语言-地区
            if (_lang.Contains(扸.唊))
            {
                //2.1、加载主语言文件
                string s = _lang.Split('-')[0].Trim();
                if (LoadLanguageFile(扸.哽 + s))
                {
                    return;
                }
            }

            //3、加载带后缀的语言文件
            if (LoadLanguageFile(扸.哽 + _lang + 扸.唀))
            {
                return;
            }

            //4、检查区分语言-地区
            if (_lang.Contains(扸.唊))
            {
                //4.1、加载带后缀的主语言文件
                string s = _lang.Split('-')[0].Trim();
                if (LoadLanguageFile(扸.唋 + s + 扸.唀))
                {
                    return;
                }
            }
        }
        else
        {
            //5、没语言环境
            //5.1、加载系统语言文件
            if (LoadLanguageFile(扸.哽 + GetSystemLanguageCode()))
            {
                return;
            }
            //5.2、加载带后缀的系统语言文件
            if (LoadLanguageFile(扸.哽 + GetSystemLanguageCode() + 扸.唀))
            {
                return;
            }
        }
        //6、加载备用语言文件
        if (LoadLanguageFile(扸.唌))
        {
            return;
        }

        //7、加载最后的备用语言文件
        LoadLanguageFile(扸.唍);
    }

    internal static bool LoadLanguageFile(string file)
    {
        string s = null;

        // When true, only embedded resources are read; otherwise Resources comes first and
        // embedded resources second, each in its own try so a failure in one still lets the other
        // run.
        if (useAssemblyOnly)
        {
            //1、从程序集资源读取语言配置
            if (s == null)
            {
                s = ReadFromAssembly(file);
            }
        }
        else
        {
            //2、从Resources读取语言配置
            try
            {
                if (s == null)
                {
                    s = ReadFromResources(file);
                }
            }
            catch
            {
            }
            //3、从程序集资源读取语言配置
            try
            {
                if (s == null)
                {
                    s = ReadFromAssembly(file);
                }
            }
            catch
            {
            }
        }

        // Null means no source had the file; currentTexts is then left as it was.
        if (s == null)
        {
            return false;//加载失败
        }

        if (扺.嗰(s))//加密语言检查
        {
            s = 扺.嗳(s, null);//解密语言
        }
        // Returns ParseLanguage's result, which is true for any non-null text even if no line
        // produced an entry.
        return ParseLanguage(s);//加载语言
    }

    //从程序集资源读取语言配置
    internal static string ReadFromAssembly(string file)
    {
        // The name is tried as given and then with the 扸.哾 suffix, so callers may pass either
        // form.
        var _语言名 = EmbeddedResources.ReadText(null, file);
        if (_语言名 == null)
        {
            _语言名 = EmbeddedResources.ReadText(null, file + 扸.哾);
        }
        return _语言名;
    }
    /// <summary>
    /// 从程序集所在目录读取语言配置
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    internal static string ReadFromLibraryFolder(string file)
    {
        // CodeBase is a URI; UriBuilder.Path extracts its path part and UnescapeDataString turns
        // escapes such as %20 back into characters before the directory is taken.
        string lib_path = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
        if (!string.IsNullOrEmpty(lib_path))
        {
            string lang_path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Uri.UnescapeDataString(new UriBuilder(lib_path).Path)), file);
            // Tries the file as named, then with the 扸.哾 suffix; returns null when neither exists
            // or CodeBase is empty.
            if (File.Exists(lang_path))
            {
                return File.ReadAllText(lang_path);
            }
            else if (File.Exists(lang_path + 扸.哾))
            {
                return File.ReadAllText(lang_path + 扸.哾);
            }
        }
        return null;
    }
    /// <summary>
    /// 从Resources读取语言配置
    /// </summary>
    /// <param name="ab"></param>
    /// <returns></returns>
    internal static string ReadFromResources(string ab)
    {
        // The as cast yields null for a missing asset or one that is not a TextAsset; an empty
        // text is also reported as null so LoadLanguageFile moves on to the next source.
        var asset = Resources.Load(ab) as TextAsset;
        if (asset == null || string.IsNullOrEmpty(asset.text))
        {
            return null;
        }

        return asset.text;
    }
    // 串的HASH值
    internal static uint ComputeHash(string s)
    {
        // Null and empty strings share the fixed result 123, which keeps them off the reserved
        // zero key.
        if (string.IsNullOrEmpty(s))
        {
            return 123;
        }

        int i = 0;
        Int32 h1 = (Int32)0x15051505;
        Int32 h2 = h1;
        // Each iteration consumes up to four chars: the first pair, packed as low char | next char
        // << 16, mixes into h1 and the second pair into h2, with a lone last char mixed alone. For
        // abc, h1 takes a and b, i becomes 2, h2 takes c, and l drops to -1. For ab, l is 2 so the
        // loop breaks after h1 and h2 keeps its seed.
        for (int l = s.Length; l > 0; l -= 4)
        {
            if (i + 1 < s.Length)
            {
                // h1 >> 27 is an arithmetic shift on a signed int, and the arithmetic wraps
                // silently in C#'s default unchecked context.
                h1 = (((h1 << 5) + h1 + (h1 >> 27)) ^ (s[i] | (s[i + 1] << 16)));
            }
            else if (i < s.Length)
            {
                h1 = (((h1 << 5) + h1 + (h1 >> 27)) ^ s[i]);
            }
            else
            {
                h1 = (((h1 << 5) + h1 + (h1 >> 27)) ^ 0);
            }
            if (l <= 2) break;
            i += 2;
            if (i + 1 < s.Length)
            {
                h2 = (((h2 << 5) + h2 + (h2 >> 27)) ^ (s[i] | (s[i + 1] << 16)));
            }
            else if (i < s.Length)
            {
                h2 = (((h2 << 5) + h2 + (h2 >> 27)) ^ s[i]);
            }
            else
            {
                h2 = (((h2 << 5) + h2 + (h2 >> 27)) ^ 0);
            }
            i += 2;
        }
        // h2 is folded into h1 through a wrapping multiply, then the bits are reinterpreted as
        // uint. Hex keys in pack files must have come from this exact function, so changing it
        // orphans them.
        return (uint)(h1 + ((Int32)(h2) * 0x5d588b65));
    }

    /// <summary>
    /// 查找已存的相同回调
    /// </summary>
    /// <param name="_action"></param>
    /// <returns></returns>
    internal static Action FindCallback(Action _action)
    {
        // Returns the stored instance rather than the argument, and RemoveUpdatedCallback passes
        // that instance to List.Remove.
        for (int i = updatedCallbacks.Count - 1; i >= 0; --i)
        {
            var ac = updatedCallbacks[i];
            if (ac == _action)
            {
                return ac;
            }
        }
        return null;
    }
}
