/*
 * Reports whether a private mode string equals a second constant; nothing here changes the mode,
 * so the answer is fixed. Both nested classes are empty.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Res.Runtime
{
    /// <summary>
    /// 模式设置
    /// </summary>
    internal class ModeSettings
    {
        private static string mode = (扸.唐);

        // 是否为指定模式
        internal static bool IsAlternateMode()
        {
            if (mode == (扸.唏))
            {
                return true;
            }
            return false;
        }

        internal class ReservedA
        {
        }

        internal class ReservedB
        {
        }

    }

}
