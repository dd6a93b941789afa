/*
 * Loads assets by path from either Unity's Resources folder or from 扰.咙, as chosen by a static
 * switch, and turns keyed text assets into strings, bytes, textures, meshes, asset bundles or a
 * single bundled object. The mesh and bundle loaders all go through LoadBytes, so a missing asset
 * or one with null text gives null there, and each caller then picks its own fallback. The texture
 * loaders read an optional header from the text to choose the size, format and mip chain. When the
 * keyed text route does not apply, they load the same path directly as a Texture2D.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

class ProtectedAssetLoader
{
	/// <summary>
	/// Static and shared by every lookup, so set it through SetUseResources before loading. When it
	/// is false, lookups go to 扰.咙 instead of Resources.Load.
	/// </summary>
	private static bool useResources;

	public ProtectedAssetLoader()
	{
	}

	internal static void SetUseResources(bool value)
	{
        useResources = value;
    }

	internal static string LoadText(string path, string key)
	{
        // The as-cast turns an asset of any other type into null, so a wrong type is reported the
        // same way as a missing asset.
        TextAsset ax = (useResources ? Resources.Load(path) as TextAsset : 扰.咙(path) as TextAsset);
        if (ax == null)
        {
            return null;
        }
        string text = ax.text;
        if (text == null)
        {
            return null;
        }
        return 扺.嗳(text, key);
    }

	internal static byte[] LoadBytes(string path, string key)
	{
        TextAsset ax = (useResources ? Resources.Load(path) as TextAsset : 扰.咙(path) as TextAsset);
        if (ax == null)
        {
            return null;
        }
        string text = ax.text;
        if (text == null)
        {
            return null;
        }
        return 扺.嗱(text, key);
    }

	internal static Texture2D LoadTexture(string path, string key)
	{
		string text = null;
        TextAsset ax = (useResources ? Resources.Load(path) as TextAsset : 扰.咙(path) as TextAsset);
        if (ax != null)
        {
            text = ax.text;
        }
        // The keyed route runs only when there is non-empty text and 扺.嗰 accepts it. Otherwise
        // control drops to the plain Texture2D load further down.
        if (!string.IsNullOrEmpty(text) && 扺.嗰(text))
        {
            byte[] array = 扺.嗱(text, key);
            int num = 0;
            int num2 = 0;
            TextureFormat textureFormat = TextureFormat.ARGB32;
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            string text2 = 扺.嗲(text);
            if (text2 != null && text2.StartsWith(扸.唕))
            {
                // After the prefix, field 0 is the width, 1 the height, 2 a TextureFormat number
                // and 3 a mip count. For example, fields 256, 128, 4 and 3 give a 256x128 texture
                // of format 4 with mipmaps, filled from raw data.
                string[] array2 = text2.Substring(扸.唕.Length).Split(扸.唖.ToCharArray());
                if (array2.Length >= 4)
                {
                    int num3 = 0;
                    if (int.TryParse(array2[3], out num3))
                    {
                        // A count of 0 or 1 keeps the mip chain off; only 2 or more turns it on.
                        flag = ((num3 <= 1) ? false : true);
                    }
                }
                int num4;
                if (array2.Length >= 3 && int.TryParse(array2[2], out num4))
                {
                    textureFormat = (TextureFormat)num4;
                    flag3 = true;
                }
                if (array2.Length >= 2)
                {
                    // TryParse writes 0 when it fails, so a non-numeric size ends in the 512
                    // fallback below.
                    int.TryParse(array2[0], out num);
                    int.TryParse(array2[1], out num2);
                }
            }
            // This catches a missing header, fewer than two fields or a size that is not positive.
            // Both sides reset together, so 256 by 0 becomes 512 by 512.
            if (num <= 0 || num2 <= 0)
            {
                num = 512;
                num2 = 512;
            }
            Texture2D texture2D = null;
            // With a header format, the bytes are raw pixel data for that format and size. Without
            // one, the default ARGB32 texture is passed to 扶.哇 along with the bytes.
            if (flag3)
            {
                texture2D = new Texture2D(num, num2, textureFormat, flag);
                texture2D.LoadRawTextureData(array);
                texture2D.Apply();
            }
            else
            {
                texture2D = new Texture2D(num, num2, textureFormat, flag, flag2);
                扶.哇(texture2D, array);
            }
            return texture2D;
        }

		// Reached when the text is missing or empty or 扺.嗰 rejects it. The same path is looked up
		// again, this time as a Texture2D.
		Texture2D texture2D2 = (useResources ? Resources.Load(path) as Texture2D : 扰.咙(path) as Texture2D);
        if (texture2D2 != null)
        {
            return texture2D2;
        }

		return null;
	}

	/// <summary>
	/// The caller's values are defaults that the header can override: field 3 replaces mipChain and
	/// field 2 replaces format.
	/// </summary>
	internal static Texture2D LoadTextureWithFormat(string path, string key, int width, int height, TextureFormat format, bool mipChain, bool linear)
	{
		string text = null;
        TextAsset textAsset = (useResources ? Resources.Load(path) as TextAsset : 扰.咙(path) as TextAsset);
        if (textAsset != null)
        {
            text = textAsset.text;
        }
        if (!string.IsNullOrEmpty(text) && 扺.嗰(text))
        {
            byte[] array = 扺.嗱(text, key);
            bool flag = false;
            string text2 = 扺.嗲(text);
            if (text2 != null && text2.StartsWith(扸.唕))
            {
                string[] array2 = text2.Substring(扸.唕.Length).Split(扸.唖.ToCharArray());
                if (array2.Length >= 4)
                {
                    int num = 0;
                    if (int.TryParse(array2[3], out num))
                    {
                        mipChain = ((num <= 1) ? false : true);
                    }
                }
                int num2;
                if (array2.Length >= 3 && int.TryParse(array2[2], out num2))
                {
                    format = (TextureFormat)num2;
                    flag = true;
                }
                // A header format forces the header size even over a valid caller size. For
                // example, caller 1024x1024 with header 256,128,4 gives 256x128.
                if ((width <= 0 || height <= 0 || flag) && array2.Length >= 2)
                {
                    int.TryParse(array2[0], out width);
                    int.TryParse(array2[1], out height);
                }
            }
            if (width <= 0 || height <= 0)
            {
                width = 512;
                height = 512;
            }
            Texture2D texture2D = null;
            if (flag)
            {
                texture2D = new Texture2D(width, height, format, mipChain);
                texture2D.LoadRawTextureData(array);
                texture2D.Apply();
            }
            else
            {
                texture2D = new Texture2D(width, height, format, mipChain, linear);
                // LoadImage decodes the bytes as an encoded image and can resize the texture, so
                // the width and height here are only a starting size.
                texture2D.LoadImage(array);
            }
            return texture2D;
        }

		Texture2D texture2D2 = (useResources ? Resources.Load(path) as Texture2D : 扰.咙(path) as Texture2D);
        if (texture2D2 != null)
        {
            return texture2D2;
        }

		return null;
	}

	internal static IList<Mesh> LoadMeshes(string path, string key)
	{
		byte[] array = LoadBytes(path, key);
        if (array == null)
        {
            return null;
        }
        // A null from LoadBytes is passed straight back; otherwise the bytes go to 批.嗡.
        return 批.嗡(array);
    }

	internal static AssetBundle LoadAssetBundle(string path, string key)
	{
		byte[] array = LoadBytes(path, key);
        if (array == null)
        {
            // This fallback uses 扰.咙 even when useResources is set.
            AssetBundle assetBundle = 扰.咙(path) as AssetBundle;
            if (assetBundle != null)
            {
                return assetBundle;
            }
            return null;
        }

        // The returned bundle stays loaded, and the caller is responsible for unloading it.
        return AssetBundle.LoadFromMemory(array);
    }

	internal static UnityEngine.Object LoadBundledObject(string path, string key)
	{
		byte[] array = LoadBytes(path, key);
        if (array == null)
        {
            UnityEngine.Object @object = 扰.咙(path);
            if (@object != null)
            {
                return @object;
            }
            return null;
        }

        AssetBundle assetBundle = AssetBundle.LoadFromMemory(array);
        if (assetBundle == null)
        {
            return null;
        }

        string[] allAssetNames = assetBundle.GetAllAssetNames();
        if (allAssetNames == null || allAssetNames.Length == 0)
        {
            return null;
        }

        // Only the first asset name is loaded; any other assets in the bundle are ignored.
        string text = allAssetNames[0];
        UnityEngine.Object @object2 = assetBundle.LoadAsset(text);
        // Unload(false) frees the bundle but keeps the loaded object alive, so the result stays
        // usable afterwards.
        assetBundle.Unload(false);
        return @object2;
    }
}
