using UnityEngine;

// qa: while the box is open, mouse clicks that still reach this drawing
// path are counted and the first few are logged.
public class BoxLeakProbe : MonoBehaviour {
    public static int Leaks, UsedSeen;
    void OnGUI() {
        GUI.depth = 0;
        Event e = Event.current;
        if (BoxOpen.Inst == null || !BoxOpen.Inst.Showing) return;
        if (e.type == EventType.MouseDown || e.type == EventType.MouseUp) {
            Leaks++;
            if (Leaks <= 5) Debug.Log("[box] qa leak " + e.type + " at " + e.mousePosition);
        } else if (e.type == EventType.Used) UsedSeen++;
    }
}
