// Plays the host: Unity's frame loop with one room for every FloorPlan scene, keys typed on standard input.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using UnityStandardAssets.Characters.FirstPerson;

// Four blocks of 30 consecutive numbers starting at 1, 201, 301 and 401 give 120 paths, so build
// index 0 is "Scenes/FloorPlan1_physics", index 29 is FloorPlan30 and index 30 is FloorPlan201.
SceneManager.buildScenePaths = new[] { 1, 201, 301, 401 }.SelectMany(first => Enumerable.Range(first, 30))
    .Select(n => $"Scenes/FloorPlan{n}_physics").ToArray();
// Every build index makes the same room, and only the recorded index differs between scenes.
SceneManager.sceneBuilder = Room.Build;
var quit = false;
// The loop tests this flag before reading the next key, so the frame in which Quit is called still
// prints its line.
Application.quitting += () => quit = true;
// This only marks scene 0 as pending; FinishPendingLoad builds it and sends Awake and OnEnable
// before the first key is read.
SceneManager.LoadSceneAsync(0);
SceneManager.FinishPendingLoad();

// One frame a key: w forward, a left, d right, s stop, '.' no key.
for (int key; !quit && (key = Console.Read()) != -1;)
{
    // Whitespace, including the newline after each typed line, is skipped without running a frame.
    if (char.IsWhiteSpace((char)key))
        continue;
    // A load requested during the previous frame's step is completed here, before the key is set
    // and the agents step, so that step sees the new room.
    SceneManager.FinishPendingLoad();
    // Any other character, including '.', gives KeyCode.None for this frame.
    Input.keyDown = char.ToLower((char)key) switch { 'w' => KeyCode.W, 'a' => KeyCode.A, 'd' => KeyCode.D, 's' => KeyCode.S, _ => KeyCode.None };
    Academy.Instance.EnvironmentStep();
    // The controller is looked up again each frame because a scene load replaces every object.
    var agent = UnityEngine.Object.FindObjectOfType<MLAgentsController>();
    Console.WriteLine(agent == null ? $"{SceneManager.buildScenePaths[Room.scene]}: episode over, next scene loading"
        : $"{SceneManager.buildScenePaths[Room.scene]}: target {agent.targetObjType} at {agent.targetObj?.transform.position}, "
        + $"agent at {agent.transform.position} facing {agent.transform.rotation.eulerAngles.y:F0}, reward {agent.navMetrics.reward:F3}");
}

// The room that stands in for every scene, with the named objects that the agent finds.
public static class Room
{
    /// <summary>
    /// Because the class is static, this one GlobalInfo is handed to the controller of every scene
    /// built.
    /// </summary>
    public static GlobalInfo globalInfo = new GlobalInfo();
    public static Action<MLAgentsController> configure;
    public static int scene;

    public static void Build(int index)
    {
        // Recorded so that the loop can print this scene's path.
        scene = index;
        new GameObject("PhysicsSceneManager").AddComponent<PhysicsSceneManager>();
        // Bounds centred at (2.5, 1.25, 2.5) with size 5 × 2.5 × 5 span x and z from 0 to 5, the
        // floor area in which free positions are searched.
        new GameObject("AgentManager").AddComponent<AgentManager>().SceneBounds = new Bounds(new Vector3(2.5f, 1.25f, 2.5f), new Vector3(5, 2.5f, 5));
        new GameObject("ColorCam").AddComponent<Camera>().fieldOfView = 90;
        new GameObject("DepthCam").AddComponent<Camera>();
        new GameObject("GestureModel").AddComponent<GesturePlayBack>();
        new GameObject("Intervention").AddComponent<Intervention>();
        new GameObject("DataManager").AddComponent<DataManager>();
        // Of these five objects, only the apple gets a Rigidbody, so the scene manager's rigidbody
        // list holds that one entry.
        SimObj(SimObjType.Apple, new Vector3(1, 0.95f, 4.4f), new Vector3(0.2f, 0.2f, 0.2f)).AddComponent<Rigidbody>();
        SimObj(SimObjType.CounterTop, new Vector3(1, 0.45f, 4.6f), new Vector3(2, 0.9f, 0.8f));
        SimObj(SimObjType.Television, new Vector3(4, 1.2f, 4.8f), new Vector3(1, 0.6f, 0.2f));
        SimObj(SimObjType.Sofa, new Vector3(4, 0.4f, 1), new Vector3(1.8f, 0.8f, 0.9f));
        SimObj(SimObjType.Fridge, new Vector3(0.4f, 0.9f, 0.4f), new Vector3(0.8f, 1.8f, 0.8f));

        var agent = new GameObject("FPSController");
        // The y of 0.9 becomes the height of every reachable position, which takes its y from the
        // agent.
        agent.transform.position = new Vector3(2.5f, 0.9f, 2.5f);
        agent.AddComponent<PhysicsRemoteFPSAgentController>();
        var controller = agent.AddComponent<MLAgentsController>();
        controller.globalInfo = globalInfo;
        controller.rewardSetup = new Rewards();
        controller.gestureSetup = new GestureSetup();
        // Runs after the controller's fields are set but before any Awake or OnEnable, because the
        // scene manager sends those only after the builder returns.
        configure?.Invoke(controller);
    }

    /// <summary>
    /// The bounding box is a separate root object at the same position, and its BoxCollider size is
    /// the footprint that blocks the floor plane; the counter top at (1, 4.6) with size 2 × 0.8
    /// covers x 0 to 2 and z 4.2 to 5.
    /// </summary>
    static GameObject SimObj(SimObjType type, Vector3 position, Vector3 size)
    {
        var obj = new GameObject(type.ToString());
        var box = new GameObject("BoundingBox");
        obj.transform.position = box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
        var sop = obj.AddComponent<SimObjPhysics>();
        sop.Type = type;
        sop.BoundingBox = box;
        return obj;
    }
}
