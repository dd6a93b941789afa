/*
 * Lazily creates a GameObject named ServerList that carries this component the first time Instance
 * is read, and returns that same component after that.
 */
using UnityEngine;

public class ServerListBehaviour : MonoBehaviour
{
    private static ServerListBehaviour instance;

    public static ServerListBehaviour Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("ServerList");
                instance = go.AddComponent(typeof(ServerListBehaviour)) as ServerListBehaviour;
            }
            return instance;
        }
    }
}
