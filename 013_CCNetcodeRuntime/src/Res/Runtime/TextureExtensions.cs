/*
 * Adds LoadImageCompat to Texture2D, loading encoded image bytes through LoadImage. A nullable
 * flag shared by all calls records whether the direct call works; while it is unset or true, the
 * direct call is made and its result returned. When the flag is false, the method is looked up
 * once by reflection, matched by the 扸.唔 name and a single parameter, then cached and invoked.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Res.Runtime
{
    /// <summary>
    /// Texture2D 扩展
    /// </summary>
    internal static class TextureExtensions
    {
        // 是否可直接调用
        private static bool? loadImageSupported=null;  
        // 反射得到的 LoadImage
        private static MethodInfo loadImageMethod = null;
        // 是否已尝试查找
        private static bool lookupAttempted = false;

        /// <summary>
        /// 直接调用 LoadImage
        /// </summary>
        /// <param name="self"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static bool TryLoadImage(Texture2D self, byte[] data)
        {
            try
            {
                // A successful direct call marks direct calls as supported; an exception is
                // swallowed and reported as false without changing the flag.
                var re = self.LoadImage(data);
                loadImageSupported = true;
                return re;
            }
            catch (Exception)
            {
                return default;
            }
        }
        /// <summary>
        /// 直接调用 EncodeToPNG
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        private static byte[] TryEncodeToPNG(Texture2D self)
        {
            try
            {
                // A successful encode also marks the same shared flag as supported.
                var re = self.EncodeToPNG();
                loadImageSupported = true;
                return re;
            }
            catch (Exception)
            {
                return default;
            }
        }

        // 加载图片
        internal static bool LoadImageCompat(this Texture2D self, byte[] data)
        {
            if (loadImageSupported==null || loadImageSupported.Value)
            {
                try
                {
                    return TryLoadImage(self, data);
                }
                catch { }
            }
            loadImageSupported = false;
            

            //通过反射调用
            if (loadImageMethod != null)
            {
                var result = loadImageMethod.Invoke(self, new object[] { data });
                // A non-bool result, including null, counts as success; a bool result is returned
                // as is.
                return !(result is bool ok) || ok;
            }

            try
            {
                // The reflective search runs at most once; after a failed search, every later call
                // reaching this point returns false.
                if (lookupAttempted)
                {
                    return false;
                }
                lookupAttempted = true;
                if (loadImageMethod == null)
                {
                    //获取操作方法
                    foreach (var method in self.GetType().GetMethods())
                    {
                        //找到 LoadImage
                        if (method.Name == (扸.唔) && method.GetParameters().Length == 1)
                        {
                            loadImageMethod = method;
                            var result = loadImageMethod.Invoke(self, new object[] { data });
                            return !(result is bool ok) || ok;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                // Reflection errors, including exceptions thrown by the invoked method, are logged
                // as warnings and reported as false.
                Debug.LogWarning(e);
                return false;
            }
        }
    }
}
