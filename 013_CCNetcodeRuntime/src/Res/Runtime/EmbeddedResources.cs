/*
 * Reads resources embedded in an assembly, using the assembly that contains this class when none
 * is given. Resource names are fetched once per assembly FullName and cached. OpenResource tries
 * an exact name and then a suffix match against those cached names; ReadBytes reads the whole
 * stream and closes it; ReadText decodes the bytes as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;
using System.Text;

namespace Res.Runtime
{
    /// <summary>
    /// 加载程序集内嵌的语言资源
    /// </summary>
    internal class EmbeddedResources
    {
        // 缓存所有程序集的资源名
        private static Dictionary<string, string[]> resourceNameCache = new Dictionary<string, string[]>();

        internal static string[] GetResourceNames(System.Reflection.Assembly _assembly)
        {
            if (_assembly == null) _assembly = typeof(EmbeddedResources).Assembly;
            string[] ret;
            // The cache is keyed by FullName and never cleared, so names are read from the
            // assembly once per process.
            if (!resourceNameCache.ContainsKey(_assembly.FullName))
            {
                ret = _assembly.GetManifestResourceNames();
                resourceNameCache[_assembly.FullName] = ret;
            }
            else
            {
                ret = resourceNameCache[_assembly.FullName];
            }
            return ret;
        }


        // 加载
        internal static Stream OpenResource(System.Reflection.Assembly _assembly, string _path)
        {
            if (_assembly == null)
                _assembly = typeof(EmbeddedResources).Assembly;
            // 先按完整资源名查找
            Stream stream = _assembly.GetManifestResourceStream(_path);
            if (stream != null)
            {
                return stream;
            }
            // 再按资源名后缀查找
            string[] names = GetResourceNames(_assembly);
            foreach (string s in names)
            {
                // Falls back to the first name ending with 扸.唓 plus the path, in the order the
                // cached array holds; later matches are ignored.
                if (s.EndsWith(扸.唓 + _path))
                {
                    Stream tmp = _assembly.GetManifestResourceStream(s);
                    return tmp;
                }
            }

            return null;
        }
        /// <summary>
        /// 加载程序集内的资源文件
        /// </summary>
        /// <returns>The resource bytes.</returns>
        /// <param name="_file_path">程序集内的资源路径</param>
        public static byte[] ReadBytes(System.Reflection.Assembly _assembly, string _file_path)
        {
            Stream stream = OpenResource(_assembly, _file_path);
            if (stream == null)
            {
                return null;
            }
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);
            // The stream is closed here, so callers receive only the byte array.
            stream.Close();
            return data;
        }
        /// <summary>
        /// 读语言文本依据资源路径
        /// </summary>
        /// <returns>The language text.</returns>
        /// <param name="_file_path">/xxx/xxx/zh-listCN.txt</param>
        public static string ReadText(System.Reflection.Assembly _assembly, string _file_path)
        {
            byte[] data = Res.Runtime.EmbeddedResources.ReadBytes(_assembly, _file_path);
            if (data == null)
            {
                return null;
            }
            // The bytes are decoded as UTF-8 regardless of how the resource was saved.
            string text = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            return text;
        }
    }

}
