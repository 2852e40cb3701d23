/*
 * Runs a Unity ML-Agents navigation agent that must find and stop near a target object named by a
 * recorded gesture episode, turning discrete actions into movement, rewards and evaluation
 * metrics. Command-line arguments are read first in Initialize, and they set the mode, gesture
 * options and reward overrides that later steps use. To start an episode, SwitchScene picks a
 * recording, copies its scene number, target name and position into globalInfo, destroys this
 * agent and loads that scene. The new agent then reads globalInfo to select its target, place
 * itself and load gesture observations. Each step, OnActionReceived updates the shared navMetrics
 * object, which is logged and reset when the next episode begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityStandardAssets.Characters.FirstPerson;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Unity.Barracuda;

/// <summary>
/// Anything that must survive the destroy-and-reload cycle in SwitchScene is written to globalInfo,
/// not to fields of this component.
/// </summary>
public class MLAgentsController : Agent
{
    [Header("Agent Action Setup")]
    [Range(0.01f, 1f)]
    public float moveMagnitude = 0.2f;
    [Range(1f, 90f)]
    public float turnMagnitude = 15f;
    /// <summary>
    /// Passed to the controller as its visible distance for the stop check, and subtracted from
    /// straight-line distance for DTS. For example, an agent 2.0 from the target gives DTS 0.5, and
    /// one 1.2 away gives 0.
    /// </summary>
    public float maxStoppingDistance = 1.5f;
    /// <summary>
    /// When false, action 3 changes nothing, and that step only receives the time penalty.
    /// </summary>
    public bool requireStopAction = true;
    /// <summary>
    /// When false, the placement loop in InitializeAgent breaks at once and the agent keeps its
    /// current pose.
    /// </summary>
    public bool randomInitPos = true;
    /// <summary>
    /// Scales the per-step cap in smooth mode: 1 allows the full step or turn, 0.5 allows half.
    /// </summary>
    public float speed = 1f;
    public GlobalInfo globalInfo;
    [Range(1, 10)]
    public int numDuplicates = 3;
    /// <summary>
    /// Per-episode counters and results. OnEpisodeBegin logs them and then resets them.
    /// </summary>
    public NavPerformanceMeasurement navMetrics = new NavPerformanceMeasurement();

    [Header("Random Seed")]
    public int randomSeed = -1;

    // inference model
    public NNModel pretrained_model;
    /// <summary>
    /// Filled from pretrained_model at the end of Initialize.
    /// </summary>
    private Model m_RuntimeModel = null;
    /// <summary>
    /// Ten rows of 95 floats, written while reading the sampled CSV rows.
    /// </summary>
    private float[,] pregesture;
    /// <summary>
    /// Flat list of every sampled gesture value. It is added whole to the sensor each step, so its
    /// length sets the observation size.
    /// </summary>
    private List<float> gestureobs;
    /// <summary>
    /// Set by --allow-one-stop. A stop that fails the visibility check then ends the episode.
    /// </summary>
    public bool forceRestartAtStop;
    /// <summary>
    /// Chooses between MoveTowards/RotateTowards, capped by speed, and a direct Translate/Rotate
    /// for each action.
    /// </summary>
    public bool smoothMovement;

    [Header("Agent Observations")]
    public Camera colorCam;

    public Camera depthCam;

    // tracking variables for the player
    [Header("Scene Setup")]
    public PhysicsRemoteFPSAgentController physicsController;
    public PhysicsSceneManager physicsSceneManager;
    public AgentManager agentManager;
    public bool allowTopView;

    [Header("Target Setup")]
    public bool manualTargetSelection;
    public GameObject targetObj;
    public SimObjPhysics targetSimObjPhysics;
    public SimObjType targetObjType;
    public SimObjPhysics[] sopWithTargetType;

    [Header("Rewards Setup")]
    public Rewards rewardSetup;

    [Header("Evaluation Metric Setup")]
    public StatsRecorder statsRecorder;

    [Header("Gesture Playback")]
    public bool useIK;
    public bool twoHumanPlayers;
    public bool useNewGestures;
    public float interventionAngle = 120f;
    public GestureSetup gestureSetup;
    public GesturePlayBack gesturePlayBack;
    public IKControl iKControl;
    public Intervention intervention;
    /// <summary>
    /// Recomputed at the start of every action step from the agent's facing angle.
    /// </summary>
    bool interventionNeeded;
    /// <summary>
    /// Starts as every build index and is replaced by --scene-name or --scene-type.
    /// </summary>
    List<int> sceneList;

    [Header("Player Data")]
    public bool logPlayerData;
    public DataManager dataManager;
    public Mode mode;
    /// <summary>
    /// Filled in InitializeAgent. SetupGesture shuffles it, and its length goes into navMetrics.
    /// </summary>
    Vector3[] reachablePositions;
    [HideInInspector]
    public string cwd = "/home/Desktop";
    /// <summary>
    /// Taken from the -logFile path segment before "run_logs". It names the data file and the PNG
    /// capture, and stays null without -logFile.
    /// </summary>
    string runID;

    [Header("Qualitative Visualization")]
    public bool drawAgentNavPath;
    [HideInInspector]
    public LineRenderer lr;
    public bool drawTargetCircle;
    public GameObject targetCircle;

    [Space]
    public bool useMaxEpisode;
    public int inferenceMaxEpisodes;
    /// <summary>
    /// Makes InitializeAgent and gesture loading run once per agent instance, on its first
    /// OnEpisodeBegin.
    /// </summary>
    private bool agentInitialized = false;
    /// <summary>
    /// Last recording read by SwitchScene or GenerateGestureObservation. Its instruction text sorts
    /// successes into categories.
    /// </summary>
    private GestureRecording recording;
    private string fileToRead;
    public bool useRecording;

    /// <summary>
    /// This function gets executed as the first step when an agent is woken up, regardless of whether it is enabled or not.
    /// </summary>
    void Awake()
    {
        // Covers build indices 0 to count-1.
        var count = SceneManager.sceneCountInBuildSettings;
        sceneList = Enumerable.Range(0,count).ToList();
    }

    // Start is called before the first frame update
    public override void Initialize()
    {
        // Overwrite parameter by CLI args.
        ProcessCLIArgs();

        // initialize stats recorder
        statsRecorder = Academy.Instance.StatsRecorder;

        // get agent
        physicsController = GetComponent<PhysicsRemoteFPSAgentController>();

        // get agent manager
        physicsSceneManager = GameObject.Find("PhysicsSceneManager").GetComponent<PhysicsSceneManager>();
        // Supplies the scene bounds that SaveData copies into metrics and gesture playback.
        agentManager = FindObjectOfType<AgentManager>();  

        // Set up maximum/minimum step-stop.
        physicsController.maxVisibleDistance = maxStoppingDistance;

        // Must run after ProcessCLIArgs, because the --gesture-* flags set these three inputs.
        gestureSetup.useGesture = gestureSetup.useBody || gestureSetup.useHand || gestureSetup.useIntervention;

        // setup colorCamera
        colorCam = GameObject.Find("ColorCam").GetComponent<Camera>();
        depthCam = GameObject.Find("DepthCam").GetComponent<Camera>();
        
        // FindObjectOfType searches the currently loaded scene, so each new agent created after a
        // scene load picks up that scene's instances.
        gesturePlayBack = FindObjectOfType<GesturePlayBack>();
        iKControl = FindObjectOfType<IKControl>();
        intervention = FindObjectOfType<Intervention>();
        dataManager = FindObjectOfType<DataManager>();

        if (allowTopView)
        {
            physicsController.ToggleMapView();
        }

        if(mode == Mode.Play)
        {
            // In ML-Agents, a MaxStep of 0 means no step limit, so play-mode episodes end only
            // through EndEpisode.
            MaxStep = 0;
        }

        // Built at runtime with a default sprite shader so the path shows as a thin red line.
        if(drawAgentNavPath){
            lr = gameObject.AddComponent<LineRenderer>();
            lr.positionCount = 0;
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.widthMultiplier = 0.05f;
            lr.startColor = Color.red;
            lr.endColor = Color.red;
        }

        // The loaded model is stored on the field.
        m_RuntimeModel = ModelLoader.Load(pretrained_model);
        // Created here so CollectObservations has a list before GenerateGestureObservation fills
        // it in the first OnEpisodeBegin.
        gestureobs = new List<float>();
        // Runs before OnEpisodeBegin, so InitializeAgent can measure the distance to targetObj.
        SelectTarget();
    }
    
    /// <summary>
    /// Loads the recording named in globalInfo, then reads a matching CSV of gesture frames,
    /// keeping every tenth row as the fixed observation for the episode.
    /// </summary>
    private void GenerateGestureObservation(){
        // read recorded data
        fileToRead = globalInfo.fileToRead;
        // Reloads the JSON, so recording matches the file chosen by SwitchScene before the
        // previous agent was destroyed.
        using(StreamReader r = new StreamReader(fileToRead)) {
            string json = r.ReadToEnd();
            recording = JsonUtility.FromJson<GestureRecording>(json);
        }
        pregesture = new float[10, 95];

        // extract sampled gesture observation from recording file
        string[] parts;

        // Only the last two path segments are rewritten; the directory above them is kept.
        parts = globalInfo.fileToRead.Split('/');
        var choose_seed = new[] {true, false};
        int index;
        // Training without --use-recording picks either source with equal chance. Every other case
        // always uses the motions file.
        if(mode == Mode.Train) {
            if(useRecording) index = 0;
            else{
                index = UnityEngine.Random.Range(0, 2);
            }
        }
        else {
            index = 0;
        }
        // For example, ".../summaries/abc.json" becomes ".../motions/abc.csv". The other branch
        // gives ".../predictions/7_3.csv" when fileNum is 7 and the draw is 3.
        if(choose_seed[index]){
            parts[parts.Length - 2] = "motions";
            parts[parts.Length - 1] = parts[parts.Length - 1].Split('.')[0]+ ".csv";
        }
        else{
            parts[parts.Length - 2] = "predictions";
            parts[parts.Length - 1] = $"{globalInfo.fileNum}_{UnityEngine.Random.Range(0, 10)}" + ".csv";
        }
        var filePath = string.Join("/", parts);

        try {
            StreamReader reader = new StreamReader(filePath);

            var line_index = 0;
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                var values = line.Split(';');

                // Keeps rows 10, 20, 30 and so on. Row 0 is never used.
                if(line_index != 0 && line_index % 10 == 0){
                    // The last field of each row is dropped, so a row of 96 fields contributes 95
                    // values.
                    for(int i = 0; i < values.Length-1; i++){
                        pregesture[line_index % 10, i] = float.Parse(values[i]);
                        gestureobs.Add(pregesture[line_index % 10, i]);
                    }
                }
                line_index += 1;
            }
        } catch {
            // Any exception in the block, including a float parse failure, is reported with this
            // message. Values read before the failure stay in gestureobs.
            Debug.LogError("File at path " + filePath + " is not found. Please specify a correct path.");
        }
    }

    /// <summary>
    /// Finds the scene object matching the recording's target name and position, and records its
    /// type and position in navMetrics.
    /// </summary>
    public void SelectTarget(){
        if(globalInfo.isFirstEpisode){
            return;
        }
        // The recorded position is multiplied by 10 before the comparison below.
        Vector3 selectedPos = globalInfo.targetPos * 10;
        var targetReference = globalInfo.target;

        // Object ids are matched by case-insensitive substring. The first one within 10 units
        // wins, and if none qualifies, the target fields keep their previous values.
        foreach(var obj in FindObjectOfType<PhysicsSceneManager>().ObjectIdToSimObjPhysics.Where(
                item => item.Key.ToLower().Contains(targetReference.ToLower())).Select(item => item.Value.gameObject).ToArray()){
            if(Vector3.Magnitude(obj.transform.position - selectedPos) < 10){
                targetObj = obj;
                targetObjType = obj.GetComponent<SimObjPhysics>().Type;
                targetSimObjPhysics = obj.GetComponent<SimObjPhysics>();
                navMetrics.targetObjType = targetObjType.ToString();
                navMetrics.targetPos = targetObj.transform.position;
                return;
            }
        }
        return;

    }

    public override void OnEpisodeBegin()
    {

        if(CompletedEpisodes != 0){
            // DTS is the straight-line floor distance minus maxStoppingDistance, clamped at 0.
            navMetrics.DTS = Mathf.Max(0, Euclidean2D(transform.position,targetObj.transform.position) - maxStoppingDistance);

            navMetrics.LogEvaluationMetric(statsRecorder, this);

            if (logPlayerData){
                SaveData(navMetrics, dataManager, false);
            }
            // Counters are cleared before the scene switch, so nothing from this episode carries
            // into the next agent.
            navMetrics.ResetMeasurement();
            // Destroys this agent and loads the next recording's scene. The new agent repeats
            // Initialize and the first-episode branch below.
            SwitchScene(true);
        }
        else{
            // make sure episode count only increased when agent is initialized
            if(!agentInitialized){
                // CompletedEpisodes is 0 on each new agent, so this branch handles placement for a
                // freshly loaded scene.
                InitializeAgent();
                agentInitialized = true;
                // Reads globalInfo.fileToRead, which SwitchScene set before this scene was loaded.
                GenerateGestureObservation();
            }
            
        }
    }

    /// <summary>
    /// Places the agent, measures the shortest path and registers the episode. It switches scenes
    /// instead when placement fails or on the very first launch.
    /// </summary>
    private void InitializeAgent(){
        // The first launched scene only serves to pick a recording. The agent moves straight to
        // that recording's scene.
        if (globalInfo.isFirstEpisode){
            globalInfo.isFirstEpisode = false;
            SwitchScene(true);
        }
        else{
            reachablePositions = physicsController.getReachablePositions();
            var iter = 0;
            // Tries up to 1000 random placements, seeded from 0 to 9999.
            for(; iter < 1000; iter++){
                if(!randomInitPos)
                    break;
                physicsController.RandomlyMoveAgent(UnityEngine.Random.Range(0, 10000));
                
                // Accepts a start farther than one step beyond the stopping distance, for example
                // more than 1.5 + 0.2 = 1.7 with the defaults.
                if (Euclidean2D(transform.position, targetObj.transform.position) > maxStoppingDistance + moveMagnitude)
                    break;
            }

            // Navmesh path length to the target, stored as the episode's shortest possible path.
            navMetrics.minPathLength = Geodesic2D(transform.position, transform.rotation, targetSimObjPhysics);
            // A zero-length path or 1000 failed placements both cause a new recording and scene to
            // be drawn.
            if (navMetrics.minPathLength == 0 || iter == 1000)
            {
                SwitchScene(true);
            }
            else{
                if (globalInfo.isFirstEpisode){
                    globalInfo.isFirstEpisode = false;
                    SwitchScene(true);
                }
                else{

                    // With --maxepisode N, the application quits once the counter already exceeds
                    // N.
                    if(useMaxEpisode && globalInfo.EpisodeCount > inferenceMaxEpisodes){
                        Application.Quit();
                    }

                    globalInfo.EpisodeCount++;
                    physicsSceneManager.SetupScene();
                    // The true flag makes SaveData only fill scene statistics; nothing is written
                    // to file.
                    SaveData(navMetrics, dataManager, true);

                    GameObject.Find("GestureModel").SetActive(false);
                }
                    
            }

        }
    }

    /// <summary>
    /// Places the gesture figure at a random reachable position when any gesture option is on,
    /// either facing the target through IK or via playback. Otherwise it hides the gesture model.
    /// </summary>
    private void SetupGesture(){
        if(gestureSetup.useGesture){
            // set up gesture playback
            // randomly sample initial positions and orientations
            float[] angles = {0.0f, 90.0f, 180.0f, 270.0f};
            // After shuffling, the first reachable position and the first of the four angles give
            // a random start.
            ListExtensions.Shuffle_(angles);
            ListExtensions.Shuffle_(reachablePositions);
            if(useIK){
                // The figure is lowered 0.85 below the reachable position.
                iKControl.transform.position = reachablePositions[0] + new Vector3(0, -0.85f, 0);
                iKControl.transform.rotation = Quaternion.Euler(0, angles[0],0);

                iKControl.AdjustOrientationTo(targetObj.transform);
                iKControl.target = targetObj.transform;
                iKControl.ikActive = true;
            }
            else{
                gesturePlayBack.transform.position = reachablePositions[0] + new Vector3(0, -0.85f, 0);
                // Looks at the target at the figure's own height, so it turns only about the
                // vertical axis.
                gesturePlayBack.transform.LookAt(new Vector3(targetObj.transform.position.x, gesturePlayBack.transform.position.y, targetObj.transform.position.z));
                if(gestureSetup.useBody || gestureSetup.useHand)
                    gesturePlayBack.SelectDemo(targetObj);
                GameObject.Find("GestureModel").SetActive(false);
            }
        }
        else{
            GameObject.Find("GestureModel").SetActive(false);
        }
    }

    /// <summary>
    /// Adds observations in this order: one-hot target type, normalized position (3), rotation
    /// quaternion (4), then every gesture value. The order must stay fixed for a trained model.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        // Before a recording is chosen, there is no target, so nothing is added.
        if(globalInfo.isFirstEpisode)
            return;
        AddObjectLabelObs(sensor, targetObjType);
        AddAgentPoses(sensor);
        sensor.AddObservation(gestureobs);
    }

    /// <summary>
    /// Agent performs actions.
    /// Agent's movement and rotation
    /// </summary>
    /// <param name="actionBuffers">Actions which the agent is to perform</param>
    public override void OnActionReceived(ActionBuffers actionBuffers)
    {
        
        navMetrics.episodeLength++;
        // Counts steps only while at most one stop has been taken. The count runs before this
        // step's action, so the step of the second stop is still counted.
        navMetrics.episodeLength1STOP += navMetrics.stopActions > 1 ? 0 : 1;
        // Checked before the action, so intervention counters describe the pose the action starts
        // from.
        interventionNeeded = CheckInterventionNeed(targetObj.transform, transform.position, transform.forward);
        SetupIntervention(interventionNeeded);

        // Only the first discrete branch is read; values outside 0 to 3 match no case.
        var discreteActions = actionBuffers.DiscreteActions[ 0 ];

        switch ( discreteActions )
        {
            case 0:
                // forward/move action
                if (!physicsController.CheckIfAgentCanMove(moveMagnitude))
                {
                    //don't move due to agent colliding, but apply additional time penalty.
                    AddReward(rewardSetup.collisionPenalty);
                    // A blocked move leaves the agent in place, and the collision penalty is added
                    // on top of the time penalty at the end.
                    navMetrics.reward += rewardSetup.collisionPenalty;
                    navMetrics.numCollisions++;
                }
                else
                {
                    // Adds the full nominal step even in smooth mode, where speed below 1 moves
                    // the agent less.
                    navMetrics.pathTravelled += moveMagnitude;

                    if(smoothMovement){
                        var delta = transform.position + transform.forward * moveMagnitude;
                        // The goal keeps the current height, and the move is capped at
                        // moveMagnitude times speed.
                        transform.position = Vector3.MoveTowards(transform.position, new Vector3(delta.x, transform.position.y, delta.z), moveMagnitude * speed);

                    }
                    else{
                        transform.Translate(transform.forward * moveMagnitude, Space.World);
                    }
                    
                    // show agent path
                    if(drawAgentNavPath)
                    {
                        lr.positionCount += 1;
                        lr.SetPosition(lr.positionCount-1, transform.position);
                    }
                }
                navMetrics.forwardActionsInInterventions += interventionNeeded ? 1 : 0;
                break;
            case 1:
                // rotate counter-clockwise/left action
                if (!smoothMovement){
                    transform.Rotate(0f, -turnMagnitude, 0f);
                }
                else{
                    // RotateTowards turns at most turnMagnitude times speed degrees toward the
                    // goal yaw.
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y - turnMagnitude, transform.rotation.eulerAngles.z), turnMagnitude * speed);
                }
                
                navMetrics.turnActionsInInterventions += interventionNeeded ? 1 : 0;
                break;
            case 2:
                //rotate clockwise/right action
                if (smoothMovement){
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y + turnMagnitude, transform.rotation.eulerAngles.z), turnMagnitude * speed);
                }
                else{
                    transform.Rotate(0f, turnMagnitude, 0f);
                }
                
                navMetrics.turnActionsInInterventions += interventionNeeded ? 1 : 0;
                break;

            case 3:
                // stop action
                if (requireStopAction)
                {
                    // Each stop is counted before scoring, so ProcessRewardOnStop sees 1 on the
                    // first stop.
                    navMetrics.stopActions += 1;
                    ProcessRewardOnStop(rewardSetup);
                }
                break;
        }
        
        
        // The time penalty applies on every step, including collisions and stops.
        CalculateRewards(rewardSetup);
        
    }

    // manual keyboard control of the agent
    public override void Heuristic(in ActionBuffers actionBuffers)
    {
        var discreteActionsOut = actionBuffers.DiscreteActions;
        // 4 matches no action case, so with no key pressed the agent stays put and only takes the
        // time penalty.
        discreteActionsOut[0] = 4;

        // forward action
        if (Input.GetKeyDown(KeyCode.W))
        {
            discreteActionsOut[0] = 0;
        }

        // rotate counter-clockwise/left action
        if (Input.GetKeyDown(KeyCode.A))
        {
            discreteActionsOut[0] = 1;
        }

        // rotate clockwise/right action
        if (Input.GetKeyDown(KeyCode.D))
        {
            discreteActionsOut[0] = 2;
        }

        // stop action
        if (Input.GetKeyDown(KeyCode.S))
        {
            // Keys are checked in order and later ones overwrite earlier ones, so S wins if
            // several are pressed in the same frame.
            discreteActionsOut[0] = 3;
        }
    }

    /// <summary>
    /// Adds seven floats: normalized position, then the rotation quaternion.
    /// </summary>
    private void AddAgentPoses(VectorSensor sensor)
    {
        sensor.AddObservation(NormalizeCoords(transform.position));
        sensor.AddObservation(transform.rotation);
    }

    private void AddObjectLabelObs(VectorSensor sensor, SimObjType type)
    {
        if(globalInfo.isFirstEpisode)
            return;

        // The index comes from parsing the target's type name into TargetSimObjType. The vector
        // length is that enum's member count.
        sensor.AddOneHotObservation((int)(TargetSimObjType)System.Enum.Parse(typeof(TargetSimObjType), targetObjType.ToString()), System.Enum.GetNames(typeof(TargetSimObjType)).Length );        
    }

    /// <summary>
    /// Adds the playback's gesture vector when body gestures are on or an intervention is active.
    /// Otherwise it adds 80 zeros so the observation size stays the same.
    /// </summary>
    private void AddGestureObs(VectorSensor sensor, GestureSetup setup)
    {
        if(setup.useBody || (setup.useIntervention && interventionNeeded))
        {
            sensor.AddObservation(gesturePlayBack.preCollectedGesture);
        }
        else
        {
            sensor.AddObservation(new float[80]);
        }
    }

    private void CalculateRewards(Rewards rewardSetup)
    {
        AddTimePenalty(rewardSetup);
    }

    private void AddTimePenalty(Rewards rewardSetup)
    {
        // Added to both the agent's reward and the episode's reward total, keeping the two in
        // step.
        AddReward(rewardSetup.timePenalty);
        navMetrics.reward += rewardSetup.timePenalty;
    }

    /// <summary>
    /// Agent receive reward when it takes the stop action.
    /// </summary>
    private void ProcessRewardOnStop(Rewards rewardSetup)
    {
        // The distance at the first stop is kept separately from the final DTS.
        if (navMetrics.stopActions == 1)
            navMetrics.DTS_1STOP = Mathf.Max(0, Euclidean2D(transform.position,targetObj.transform.position) - maxStoppingDistance);
            
        // Success needs the target visible to the color camera within maxStoppingDistance.
        if (physicsController.isSimObjVisible(colorCam, targetSimObjPhysics, maxStoppingDistance, GeometryUtility.CalculateFrustumPlanes(colorCam)))
        {
            //Game ends.
            AddReward(rewardSetup.successReward);
            navMetrics.reward += rewardSetup.successReward;
            // For example, success on the third stop sets the 10, 5 and 3 stop flags but not 2 or
            // 1.
            if (navMetrics.stopActions <= 10)
                navMetrics.episodeSuccess_10STOP = true;
            if (navMetrics.stopActions <= 5)
                navMetrics.episodeSuccess_5STOP = true;
            if (navMetrics.stopActions <= 3)
                navMetrics.episodeSuccess_3STOP = true;
            if (navMetrics.stopActions <= 2)
                navMetrics.episodeSuccess_2STOP = true;
            if (navMetrics.stopActions <= 1)
                navMetrics.episodeSuccess_1STOP = true;
            
            // Checked by substring in this order, and only the first match is flagged.
            if(recording.instruction.Contains("go"))
                navMetrics.episodeSuccess_Go = true;
            else if (recording.instruction.Contains("open") || recording.instruction.Contains("close"))
                navMetrics.episodeSuccess_OpenClose = true;
            else if (recording.instruction.Contains("bring"))
                navMetrics.episodeSuccess_Bring = true;
            navMetrics.episodeSuccess = true;
            navMetrics.successEpisodes += 1;
            // In ML-Agents, EndEpisode triggers OnEpisodeBegin, which logs metrics and switches
            // the scene.
            EndEpisode();
        }
        else
        {
            // A wrong stop is penalized, and the episode continues unless forceRestartAtStop is
            // set.
            AddReward(rewardSetup.wrongStopPenalty);
            navMetrics.reward += rewardSetup.wrongStopPenalty;
            if(forceRestartAtStop)
                EndEpisode();
        }
    }

    // Helper functions
    public static float Manhattan2D(Vector3 a, Vector3 b)
    {
        // Floor-plane distance ignoring height: from (0,0,0) to (3,9,4) it gives 7.
        return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.z - b.z);
    }

    public static float Euclidean2D(Vector3 a, Vector3 b)
    {
        // Floor-plane straight line: from (0,0,0) to (3,9,4) it gives 5.
        return Mathf.Sqrt(Mathf.Pow(a.x - b.x, 2) + Mathf.Pow(a.z - b.z, 2));
    }

    /// <summary>
    /// Sums the navmesh path from the given pose to the target. Zero or one corner gives 0.
    /// </summary>
    private float Geodesic2D(Vector3 initPos, Quaternion initRot, SimObjPhysics targetSOP)
    {
        var path = physicsController.GetSimObjectNavMeshTarget(targetSOP, initPos, initRot, 1.0f);
        float pathLength = 0f;
        // Uses Vector3.Distance between consecutive corners, so height changes along the path are
        // included.
        for (int i = 0; i < path.corners.Length - 1; i++)
            pathLength += Vector3.Distance(path.corners[i], path.corners[i + 1]);
        return pathLength;
    }

    private static string[] ObjectTypes = {"Apple", "Tomato", "Bread", "Knife", "Fork", "Spoon", "Potato", "Plate", "Cup", "Television", "Newspaper", "Remote", "Sofa", "Clock", "Bed", "Poster", "Plunger", "Paper", "Towel", "Shower", "Box", "Chair", "Window", "Table", "Lamp", "Laptop"};

    /// <summary>
    /// SwitchScene accepts a recording only if its targetType exactly matches one of these member
    /// names.
    /// </summary>
    public enum TargetObjType{
        Apple,
        Tomato,
        Bread,
        Knife,
        Fork,
        Spoon,
        Potato,
        Plate,
        Cup,
        Television,
        Newspaper,
        Remote,
        Sofa,
        Clock,
        Bed,
        Poster,
        Plunger,
        Paper,
        Towel,
        Shower
    }
    
    private static string[] RoomTypes = {"Kitchen", "LivingRoom", "Bathroom", "Bedroom"};

    private static string[] InstructionTokens = {"<end>", "<start>", "potato", "what's", "bread", "that's", "close", "cops", "pick", "tissue", 
    "arm", "door", "stand", "keep", "chair", "the", "there", "air", "give", "caught", "cleanses", "lamp", "bed", 
    "television", "stats", "standing", "a", "remove", "to", "spoon", "kick", "wash", "TV", "come", "green", "tomato", 
    "hey", "curtain", "sis", "plunger", "knife", "need", "your", "seat", "takes", "find", "plate", "clock", "box", "sits", 
    "laptop", "needs", "team", "cleaning", "shower", "off", "dining", "through", "sleep", "side", "go", "move", "cook", 
    "windows", "apple", "look", "potatoes", "for", "slice", "as", "turnoffs", "towels", "open", "don't", "clean", "empty", 
    "sofa", "that", "remote", "stable", "up", "Z", "sit", "table", "toilet", "some", "turn", "small", "head", "at", "of", 
    "set", "put", "next", "fork", "use", "towel", "bring", "window", "take", "brings", "I", "me", "cup", "slices", "poster", 
    "this", "here", "is", "opens", "watch", "on", "paper", "cleaned", "want", "out", "cut", "newspaper"};

    /// <summary>
    /// Chooses a target either by command-line type or at random, then records its type and
    /// position in navMetrics.
    /// </summary>
    public void SelectTargetObj(PhysicsSceneManager sceneManager)
    {
        if(manualTargetSelection)
        {
            // user specify a target object in commandline argument
            SelectTargetObjWithType(sceneManager, targetObjType);
        }
        else
        {
            // default setting: choose random target object name
            SelectRandomTargetObj(sceneManager);
        }

        if (drawTargetCircle)
            Instantiate(targetCircle, new Vector3(targetObj.transform.position.x, 5f, targetObj.transform.position.z), targetCircle.transform.rotation);
        navMetrics.targetObjType = targetObjType.ToString();
        navMetrics.targetPos = targetObj.transform.position;
    }

    public void SelectRandomTargetObj(PhysicsSceneManager sceneManager)
    {
        // Draws up to 100 random spawned objects and stops at the first whose type name is defined
        // in TargetSimObjType. If all 100 fail, it switches scene.
        GameObject[] spawnedObjs = sceneManager.SpawnedObjects.ToArray();

        var iteration = 0;
        var targetObjectSelected = false;
        while (iteration < 100)
        {
            targetObj = spawnedObjs[UnityEngine.Random.Range(0, spawnedObjs.Length)];
            targetSimObjPhysics = targetObj.GetComponent<SimObjPhysics>();
            targetObjType = targetSimObjPhysics.Type;

            if(Enum.IsDefined(typeof(TargetSimObjType), targetObjType.ToString()))
            {
                targetObjectSelected = true;
                break;
            }
            iteration++;
        }

        if(!targetObjectSelected)
        {
            SwitchScene(true);
        }
    }

    public void SelectTargetObjWithType(PhysicsSceneManager sceneManager, SimObjType objType)
    {
        if(objType == SimObjType.Undefined)
        {
            // Application.Quit does not return early, so the loop below still runs.
            Console.WriteLine("The target object type is not defined!");
            Application.Quit();
        }

        // Every matching object overwrites the previous one, so the last match wins. With no
        // match, the old target remains.
        foreach (var obj in sceneManager.SpawnedObjects)
        {
            if(obj.GetComponent<SimObjPhysics>().Type == objType)
            {
                targetObj = obj;
                targetSimObjPhysics = obj.GetComponent<SimObjPhysics>();
            }
        }

    }

    /// <summary>
    /// Picks a recording for the current mode, stores its details in globalInfo, optionally
    /// destroys this agent and loads the recording's scene.
    /// </summary>
    public void SwitchScene(bool destroyAgent)
    {
        string modeString = "";
        // Play mode leaves the string empty, so the path becomes recordings//summaries.
        if(mode == Mode.Train) modeString = "train";
        else if (mode == Mode.Val) modeString = "val";
        else if (mode == Mode.Test) modeString = "test";
        // Editor .meta files are excluded from the candidate recordings.
        string[] files = Directory.GetFiles(Application.dataPath+"/recordings/"+modeString+"/summaries").Where(file => !file.EndsWith(".meta")).ToArray();
        // Up to 10000 random draws. If none has an accepted target, the last file read is still
        // used.
        for(var file_idx = 0; file_idx < 10000; file_idx++){
            globalInfo.fileNum = UnityEngine.Random.Range(0, files.Length);
            fileToRead = files[globalInfo.fileNum];
            // read recorded data
            using(StreamReader r = new StreamReader(fileToRead)) {
                string json = r.ReadToEnd();
                recording = JsonUtility.FromJson<GestureRecording>(json);
            }
            if(Enum.IsDefined(typeof(TargetObjType), recording.targetType)){
                break;
            }
        }
        
        // These globalInfo values are what the next agent reads in SelectTarget and
        // GenerateGestureObservation.
        globalInfo.fileToRead = fileToRead;
        globalInfo.sceneNum = recording.sceneNum;
        globalInfo.target = recording.targetType;
        globalInfo.targetPos = recording.targetPos;
        if(destroyAgent)
            Destroy(gameObject);
        
        // Scene numbers in recordings are one above build indices, so scene 5 loads build index 4.
        SceneManager.LoadSceneAsync(globalInfo.sceneNum - 1);
    }

    /// <summary>
    /// At episode start, fills scene and start statistics into the metrics and gesture playback and
    /// returns. Otherwise it writes the metrics to the run's JSON file.
    /// </summary>
    private void SaveData(NavPerformanceMeasurement data, DataManager manager, bool episodeStart)
    {

        if(episodeStart){
            data.num_rbs = physicsSceneManager.rbsInScene.Count;
            data.num_spawnedobjects = physicsSceneManager.SpawnedObjects.Count;
            data.sceneDimX = agentManager.SceneBounds.size.x;
            data.sceneDimY = agentManager.SceneBounds.size.y;
            data.sceneDimZ = agentManager.SceneBounds.size.z;
            // The same bounds go to gesture playback; NormalizeCoords reads navMetrics' copy.
            gesturePlayBack.sceneDimX = agentManager.SceneBounds.size.x;
            gesturePlayBack.sceneDimY = agentManager.SceneBounds.size.y;
            gesturePlayBack.sceneDimZ = agentManager.SceneBounds.size.z;
            data.num_reachablePos = reachablePositions.Length;
            data.startingPos = transform.position;
            gesturePlayBack.agentInitialPos = transform.position;
            data.targetObjDim = targetSimObjPhysics.BoundingBox.GetComponent<BoxCollider>().size;
            return;
        }
        // The third argument is true only when this is the first counted episode.
        manager.WriteToFile(runID + "_data.json", data, globalInfo.EpisodeCount == 1);
    }

    /// <summary>
    /// Sets the intervention request when the option is on and counts intervention steps. The demo
    /// is refreshed every step either way.
    /// </summary>
    public void SetupIntervention(bool needed)
    {
        if(needed)
        {
            if(gestureSetup.useIntervention)
            {
                intervention.requireIntervention = true;
            }
            navMetrics.stepsInIntervention++;
            // Counts only while at most one stop has occurred, like episodeLength1STOP.
            navMetrics.stepsInIntervention1STOP += navMetrics.stopActions > 1 ? 0 : 1;
        }
        else
        {
            if(gestureSetup.useIntervention)
                intervention.requireIntervention = false;
        }
        intervention.SetupDemo(useNewGestures, !gestureSetup.useIntervention);
    }

    /// <summary>
    /// An intervention is needed when the target lies more than interventionAngle degrees from the
    /// agent's facing.
    /// </summary>
    public bool CheckInterventionNeed(Transform target, Vector3 currentPos, Vector3 facingNorm)
    {
        if(FacingAngle(target, currentPos, facingNorm) > interventionAngle){
            return true;
        }else{
            return false;
        }
    }

    private float FacingAngle(Transform target, Vector3 currentPos, Vector3 facingNorm)
    {
        // Height is dropped, so only the floor direction counts. A target straight behind gives
        // 180, which exceeds 120, while one to the side gives 90, which does not.
        Vector3 targetDelta = new Vector3(target.position.x - currentPos.x, 0, target.position.z - currentPos.z);
        return Vector3.Angle(facingNorm, targetDelta);
    }

    // normalize to [0,1]
    public Vector3 NormalizeCoords(Vector3 pos)
    {
        // The product is zero if any dimension is zero, and then the raw position is returned
        // instead of dividing by zero.
        if(navMetrics.sceneDimX * navMetrics.sceneDimY * navMetrics.sceneDimZ != 0)
        {
            // For example, position (2,1,3) with dimensions (4,2,6) gives (0.5,0.5,0.5).
            return new Vector3(pos.x/navMetrics.sceneDimX, pos.y/navMetrics.sceneDimY, pos.z/navMetrics.sceneDimZ);
        }
        else
        {
            return pos;
        }
    }

     // Process command line parameters.
    public void ProcessCLIArgs()
    {
        // Arguments are scanned in order, and each flag takes effect when reached.
        string[] args = Environment.GetCommandLineArgs();
        Console.WriteLine("Command line arguments passed: " + string.Join(" ", args));
        string objTypeString = "";

        for (int i = 0; i < args.Length; i++)
        {
            // training data mode
            if(args[i] == "--train" || args[i] == "--val" || args[i] == "--test" || args[i] == "--play" && (i < args.Length - 1)) {
                switch(args[i]) {
                    case "--train":
                        mode = Mode.Train; break;
                    case "--val":
                        mode = Mode.Val; break;
                    case "--test":
                        mode = Mode.Test; break;
                    case "--play":
                        mode = Mode.Play; break;
                    default:
                        mode = Mode.Train; break;
                };
            }

            // specify max number of episodes for validation and testing
            if((args[i] == "--maxepisode") && (i < args.Length - 1))
            {
                useMaxEpisode = true;
                // int.Parse throws on a non-numeric value here.
                inferenceMaxEpisodes = int.Parse(args[i+1]);
            }

            // Setup ml-agents unique run ID as well as cwd
            if (args[i] == "-logFile" && i < args.Length - 1)
            {
                // For "/a/results/run1/run_logs/p.log", runID becomes "run1" and cwd becomes "/a",
                // since the leading slash yields an empty first segment.
                var parts =  args[i+1].Split('/');
                for (var j = 0; j < parts.Length; ++j)
                {
                    if (parts[j] == "run_logs")
                        runID = parts[j - 1];
                    if (parts[j] == "results")
                        cwd = String.Join("/", parts.Take(j));
                }
            }
           
            if((args[i] == "--target-object") && (i < args.Length - 1))
            {
                manualTargetSelection = true;
                objTypeString = args[i+1];
                try
                {
                    // Matches the type name case-insensitively, so "apple" and "Apple" both parse.
                    targetObjType = (SimObjType) Enum.Parse(typeof(SimObjType), objTypeString, true);
                }
                catch (ArgumentException)
                {
                    Console.WriteLine(objTypeString + " is not a valid object type in GesThor.");
                    Application.Quit();
                }
            }

            if (args[i] == "--internal-seed" && i < args.Length - 1)
            {
                try 
                {
                    randomSeed = int.Parse(args[i+1]);
                }
                catch (FormatException)
                {
                    Console.WriteLine("Please provide a valid random seed for Unity interval use!");
                    Application.Quit();
                }
            }

            if (args[i] == "--scene-name" && i < args.Length - 1)
            {
                // For "1,2", the scene paths FloorPlan1_physics and FloorPlan2_physics are
                // converted to build indices.
                sceneList = args[i+1].Split(',').Select(name => int.Parse(name)).ToList();
                sceneList = sceneList.Select(index => SceneUtility.GetBuildIndexByScenePath(string.Format("Scenes/FloorPlan{0}_physics",index))).ToList();
            }

            if (args[i] == "--scene-type" && i < args.Length - 1)
            {
                // The lists below depend on mode, so the mode flag must come earlier on the
                // command line than --scene-type.
                sceneList.Clear();
                SceneType[] sceneTypes = args[i+1].Split(',').Select(name => (SceneType) Enum.Parse(typeof(SceneType), name, true)).ToArray();
                foreach(var sceneType in sceneTypes)
                {
                    switch(sceneType)
                    {
                        case SceneType.Kitchen:
                        // Each room type spans 30 indices: 20 for training, then even ones for
                        // validation and odd ones for testing. Kitchen, for example, gives 0 to
                        // 19, then 20 to 28 even, then 21 to 29 odd.
                        if(mode == Mode.Train)
                            sceneList.AddRange(Enumerable.Range(0,20));
                        else if(mode == Mode.Val)
                            sceneList.AddRange(new int[] {20,22,24,26,28});
                        else if(mode == Mode.Test)
                            sceneList.AddRange(new int[] {21,23,25,27,29});
                        break;
                        case SceneType.LivingRoom:
                        if(mode == Mode.Train)
                            sceneList.AddRange(Enumerable.Range(30,20));
                        else if(mode == Mode.Val)
                            sceneList.AddRange(new int[] {50,52,54,56,58});
                        else if(mode == Mode.Test)
                            sceneList.AddRange(new int[] {51,53,55,57,59});
                        break;
                        case SceneType.Bedroom:
                        if(mode == Mode.Train)
                            sceneList.AddRange(Enumerable.Range(60,20));
                        else if(mode == Mode.Val)
                            sceneList.AddRange(new int[] {80,82,84,86,88});
                        else if(mode == Mode.Test)
                            sceneList.AddRange(new int[] {81,83,85,87,89});
                        break;
                        case SceneType.Bathroom:
                        if(mode == Mode.Train)
                            sceneList.AddRange(Enumerable.Range(90,20));
                        else if(mode == Mode.Val)
                            sceneList.AddRange(new int[] {110,112,114,116,118});
                        else if(mode == Mode.Test)
                            sceneList.AddRange(new int[] {111,113,115,117,119});
                        break;
                    }
                }
            }

            if (args[i] == "--gesture-body")
            {
                gestureSetup.useBody = true;
            }
            if (args[i] == "--gesture-hand")
            {
                gestureSetup.useHand = true;
            }
            if (args[i] == "--gesture-intervention")
            {
                gestureSetup.useIntervention = true;
            }

            // if agent has to STOP twice, restart the current episode.
            if (args[i] == "--allow-one-stop")
            {
                forceRestartAtStop = true;
            }

            if (args[i] == "--logdata")
            {
                logPlayerData = true;
            }

            // Overwrite parameters.
            if (args[i] == "--wrong-stop-penalty" && i < args.Length - 1)
            {
                // Replaces the penalty applied in ProcessRewardOnStop for a stop that fails the
                // visibility check.
                rewardSetup.wrongStopPenalty = float.Parse(args[i+1]);
            }

            if (args[i] == "--maxstep" && i < args.Length - 1)
            {
                // Overrides MaxStep, but play mode later resets it to 0 in Initialize.
                MaxStep = int.Parse(args[i+1]);
            }

            if(args[i] == "--num-object-instances" && i < args.Length - 1)
            {
                numDuplicates = int.Parse(args[i+1]);
            }

            if(args[i] == "--topview")
            {
                allowTopView = true;
            }

            if(args[i] == "--IK")
            {
                useIK = true;
            }

            if(args[i] == "--twoplayers")
            {
                twoHumanPlayers = true;
            }

            if(args[i] == "--newgestures")
            {
                useNewGestures = true;
            }

            if(args[i] == "--intervention-angle" && i < args.Length - 1)
            {
                // Degrees compared against FacingAngle, which ranges from 0 to 180.
                interventionAngle = float.Parse(args[i+1]);
            }

            if(args[i] == "--use-recording"){
                useRecording = true;
            }
        }
    }

    /// <summary>
    /// Appends the agent's current observation vector as one comma-separated line under cwd/data.
    /// </summary>
    public void WriteToCSV(string filename){
        using(StreamWriter csv = File.AppendText(cwd + "/data/" + filename)){
            csv.WriteLine(string.Join(",", GetObservations().ToArray()));
        }
    }

    /// <summary>
    /// Renders the camera into a 1280 by 1280 texture and saves it as a PNG named by runID.
    /// </summary>
    public void CamCapture(Camera Cam)
    {
        RenderTexture activeRenderTexture = RenderTexture.active;
        RenderTexture cropTarget = new RenderTexture(1280, 1280, 24);
        Cam.targetTexture = cropTarget;
        // ReadPixels reads from the active render texture, so the camera's texture must be active
        // while reading.
        RenderTexture.active = Cam.targetTexture;
        Cam.Render();
        
        Texture2D image = new Texture2D(Cam.targetTexture.width, Cam.targetTexture.height);
        image.ReadPixels(new Rect(0, 0, Cam.targetTexture.width, Cam.targetTexture.height), 0, 0);
        image.Apply();

        // Restores the previous active texture and detaches the camera, so later rendering goes
        // back to normal.
        RenderTexture.active = activeRenderTexture;
        Cam.targetTexture = null;
        var pixels = image.EncodeToPNG();
        Destroy(image);
        // The same runID file is overwritten on each capture.
        File.WriteAllBytes(Application.dataPath + "/Data/"+ runID +".png", pixels);

    }

    /// <summary>
    /// Renders the camera the same way as CamCapture but returns the pixel colors instead of
    /// writing a file.
    /// </summary>
    public Color[] CamCapturePixels(Camera Cam){
        RenderTexture activeRenderTexture = RenderTexture.active;
        RenderTexture renderTexture = new RenderTexture(1280, 1280, 24);
        Cam.targetTexture = renderTexture;
        RenderTexture.active = Cam.targetTexture;
        Cam.Render();

        Texture2D image = new Texture2D(Cam.targetTexture.width, Cam.targetTexture.height);
        image.ReadPixels(new Rect(0, 0, Cam.targetTexture.width, Cam.targetTexture.height), 0, 0);
        image.Apply();
        RenderTexture.active = activeRenderTexture;
        Cam.targetTexture = null;
        // Pixels are copied out before the texture is destroyed.
        var pixels = image.GetPixels();
        Destroy(image);
        return pixels;

    }

}
