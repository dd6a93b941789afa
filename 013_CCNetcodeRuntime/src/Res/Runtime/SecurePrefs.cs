/*
 * Wraps Unity PlayerPrefs so each key is stored under a hashed name and each value passes through
 * 扸.嗞 on write and 扸.嗝 on read. Numbers are kept as strings: SetInt and SetFloat format them, and
 * GetInt and GetFloat parse them back, returning zero or a caller default when the value is
 * missing or not a number. HashKey relies on a local copy of the hash function, so stored keys are
 * only found again while that function and the format string stay unchanged.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Res.Runtime
{
    /// <summary>
    /// local设置
    /// </summary>
    internal class SecurePrefs
    {
        // clear prefs
        internal static void DeleteAll()
        {
            // Clears every PlayerPrefs entry, not only keys written through this class.
            PlayerPrefs.DeleteAll();
        }
        // del prefs
        internal static void DeleteKey(string key)
        {
            // Hashes the key the same way SetString does, so callers pass the plain key.
            PlayerPrefs.DeleteKey(HashKey(key));
        }
        // exist
        internal static bool HasKey(string key)
        {
            return PlayerPrefs.HasKey(HashKey(key));
        }
        // save local prefs
        internal static void Save()
        {
            PlayerPrefs.Save();
        }
        // get float
        internal static float GetFloat(string key)
        {
            var result = GetString(key);
            if (string.IsNullOrEmpty(result))
            {
                return 0;
            }

            float res;
            // float.TryParse uses the current culture, as does value.ToString() in SetFloat.
            if (float.TryParse(result, out res))
            {
                return res;//数字串 是数字
            }
            else
            {
                return 0;//不是数字 是串
            }
        }

        //help function,custom default value
        internal static float GetFloat(string key, float defaultValue)
        {
            var result = GetString(key);
            if (string.IsNullOrEmpty(result))
            {
                return defaultValue;
            }

            float res;
            //数字串 是数字
            if (float.TryParse(result, out res))
            {
                return res;
            }
            else
            {
                //不是数字 是串
                return defaultValue;
            }
        }


        // get int
        internal static int GetInt(string key)
        {
            var result = GetString(key);
            //检查空值
            if (string.IsNullOrEmpty(result))
            {
                return 0;
            }

            int res;
            //数字串 是数字
            if (int.TryParse(result, out res))
            {
                return res;
            }
            else
            {
                //不是数字 是串
                return 0;
            }
        }

        //help function, custom default value
        internal static int GetInt(string key, int defaultValue)
        {
            var result = GetString(key);
            //检查空值
            if (string.IsNullOrEmpty(result))
            {
                return defaultValue;
            }

            int res;
            //数字串 是数字
            if (int.TryParse(result, out res))
            {
                return res;
            }
            else
            {
                //不是数字 是串
                return defaultValue;
            }
        }

        // get local
        internal static string GetString(string key)
        {
            return GetString(key, "");
        }
        // 存数据
        internal static void SetFloat(string key, float value)
        {
            SetString(key, value.ToString());
        }
        // 存数据
        internal static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }
        // 获取数据
        internal static string GetString(string key, string defaultValue)
        {
            //扸.嗝 解密
            string value = (扸.嗝(PlayerPrefs.GetString(HashKey(key), defaultValue)));
            // The default was also handed to PlayerPrefs and so went through 扸.嗝 as well; only a
            // null result falls back to the raw default here.
            if (value == null)
            {
                return defaultValue;
            }
            return value;
        }
        // 存数据
        internal static void SetString(string key, string value)
        {
            PlayerPrefs.SetString(HashKey(key), (扸.嗞(value)));
        }
        // HASH后的KEY
        internal static string HashKey(string key)
        {
            // The hash is formatted into the stored name with 扸.唑, so one plain key always maps to
            // the same PlayerPrefs entry.
            return string.Format(扸.唑, (object)(ComputeHash(key)));
        }
        // 串的HASH值
        internal static uint ComputeHash(string s)
        {
            // Null and empty keys both hash to 123, so they share one stored entry.
            if (string.IsNullOrEmpty(s))
            {
                return 123;
            }

            int i = 0;
            Int32 h1 = (Int32)0x15051505;
            Int32 h2 = h1;
            for (int l = s.Length; l > 0; l -= 4)
            {
                if (i + 1 < s.Length)
                {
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
            // Changing this function renames every stored key, so prefs saved earlier are no
            // longer found.
            return (uint)(h1 + ((Int32)(h2) * 0x5d588b65));
        }
    }
}
