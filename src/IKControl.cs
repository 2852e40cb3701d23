using UnityEngine;

public class IKControl : MonoBehaviour
{
    public bool ikActive;
    public Transform target;

    // Faces t on the floor plane.
    public void AdjustOrientationTo(Transform t)
    {
        transform.LookAt(new Vector3(t.position.x, transform.position.y, t.position.z));
    }
}
