using UnityEngine;

// State that outlives a scene: the agent is destroyed at each episode's end.
public class GlobalInfo : ScriptableObject
{
    public bool isFirstEpisode = true;
    public string target;
    public Vector3 targetPos;
    public string fileToRead;
    public int fileNum;
    public int sceneNum;
    public int EpisodeCount;
}
