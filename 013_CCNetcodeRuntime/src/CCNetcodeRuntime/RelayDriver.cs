using System.Net.Sockets;
using UnityEngine;

namespace CCNetcodeRuntime {
    // 중계 I/O 구동 — CCNetcodeState.cs 에서 분리.

    /// <summary>UDP 중계를 프레임마다 돌리고 종료 때 닫는다.</summary>
    public sealed class RelayDriver : UnityEngine.MonoBehaviour {
        void Update() { Relay.Tick(); }
        void OnApplicationQuit() { Relay.Shutdown(); }
    }
}
