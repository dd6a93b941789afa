/*
 * Holds two tick deadlines that VersionGuard sets and reads; zero means not yet set.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Res.Runtime
{
    /// <summary>
    /// 过期时间
    /// </summary>
    internal class ExpiryState
    {
        internal static long QuitTicks = 0;
        internal static long FinalTicks = 0;
    }

}
