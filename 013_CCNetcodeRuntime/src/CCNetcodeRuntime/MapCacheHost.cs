using UnityEngine;

namespace CCNetcodeRuntime
{
    // Drives the map cache once a frame and switches itself off once the
    // cache has nothing left to do.
    public sealed class MapCacheHost : MonoBehaviour
    {
        private void Update()
        {
            if (!MapCache.Tick())
                enabled = false;
        }
    }
}
