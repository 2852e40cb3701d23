using UnityEngine;

public class Intervention : MonoBehaviour
{
    public bool requireIntervention;
    // The demonstration that plays: none, or the new or the old gesture set.
    public string playingDemo = "";

    public void SetupDemo(bool useNewGestures, bool hide)
    {
        playingDemo = !requireIntervention || hide ? "" : useNewGestures ? "new" : "old";
    }
}
