/*
 * Declares the enums and plain serializable settings shared by the project: run modes, room kinds,
 * target object types, reward amounts, gesture switches and a recording's summary.
 */
using System;
using UnityEngine;

public enum Mode { Train, Val, Test, Play }

public enum SceneType { Kitchen, LivingRoom, Bathroom, Bedroom }

// The object types that an agent may be sent to.
public enum TargetSimObjType
{
    /// <summary>
    /// The names match SimObjType in the same order, but SimObjType begins with Undefined, so Apple
    /// is 0 here and 1 there; convert by name, not by casting.
    /// </summary>
    Apple, Tomato, Bread, Knife, Fork, Spoon, Potato, Plate, Cup, Television,
    Newspaper, Remote, Sofa, Clock, Bed, Poster, Plunger, Paper, Towel, Shower
}

[Serializable]
public class Rewards
{
    public float successReward = 1f;
    public float wrongStopPenalty = -0.1f;
    public float collisionPenalty = -0.01f;
    public float timePenalty = -0.001f;
}

[Serializable]
public class GestureSetup
{
    public bool useGesture;
    public bool useBody;
    public bool useHand;
    public bool useIntervention;
}

// A recording's summary file.
[Serializable]
public class GestureRecording
{
    public string targetType;
    public int sceneNum;
    public Vector3 targetPos;
    public string instruction;
}
