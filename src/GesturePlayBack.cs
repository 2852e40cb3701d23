using UnityEngine;

// Plays a recorded gesture on the GestureModel object.
public class GesturePlayBack : MonoBehaviour
{
    public float[] preCollectedGesture = new float[80];
    public float sceneDimX;
    public float sceneDimY;
    public float sceneDimZ;
    public Vector3 agentInitialPos;
    public GameObject demoTarget;

    // Keeps the target that the demonstration points at and faces it.
    public void SelectDemo(GameObject target)
    {
        demoTarget = target;
        var p = target.transform.position;
        transform.LookAt(new Vector3(p.x, transform.position.y, p.z));
    }
}
