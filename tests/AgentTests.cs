/*
 * Exercises the navigation agent end to end inside the imitation engine. Each test instance builds
 * a temporary project folder holding one recording, points Application.dataPath at it and lets
 * Room.Build make every scene. Start loads the scenes as the host would and returns the
 * controller, Place sets its pose, and Step feeds one key to the Heuristic and advances the
 * academy one step, so rewards, metrics and completed episodes can be read after each key. One
 * test instead launches the built program as a process and reads its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SkiaSharp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Xunit;

// The engine's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder, which Dispose deletes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly Rewards rewards = new Rewards();

    // A test-mode recording of the room's television; motion row i holds i;-i.
    public AgentTests()
    {
        // Assets lies below the temporary folder, so the recording, the Data output folder and
        // captured PNGs all resolve inside it.
        Application.dataPath = dir + "/Assets";
        Write("Assets/recordings/test/summaries/r.json", "{\"targetType\":\"Television\",\"sceneNum\":3,\"targetPos\":{\"x\":0.4,\"y\":0.12,\"z\":0.48},\"instruction\":\"go to the television\"}");
        Write("Assets/recordings/test/motions/r.csv", "a;b;\n" + string.Concat(Enumerable.Range(1, 20).Select(i => $"{i};{-i};\n")));
        Directory.CreateDirectory(dir + "/Assets/Data");
        // Every scene load goes through Room.Build, and a new GlobalInfo drops the episode count
        // left by an earlier test.
        SceneManager.sceneBuilder = Room.Build;
        Room.globalInfo = new GlobalInfo();
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dir + "/" + path));
        File.WriteAllText(dir + "/" + path, text);
    }

    // The first scene, then the recording's scene, as the host loads them.
    static MLAgentsController Start(Action<MLAgentsController> configure = null)
    {
        // Test mode is set first and the caller's changes run after it.
        Room.configure = c => { c.mode = Mode.Test; configure?.Invoke(c); };
        SceneManager.LoadSceneAsync(0);
        SceneManager.FinishPendingLoad();
        // Each FinishPendingLoad runs only the one pending load, and building the first scene asks
        // for the next, so a second call is needed to reach the recording's scene.
        SceneManager.FinishPendingLoad();
        return UnityEngine.Object.FindObjectOfType<MLAgentsController>();
    }

    static void Step(KeyCode key)
    {
        // The agent's Heuristic reads this key during the step.
        Input.keyDown = key;
        Academy.Instance.EnvironmentStep();
    }

    static void Place(MLAgentsController agent, float x, float z, float facing)
    {
        agent.transform.position = new Vector3(x, 0.9f, z);
        // Facing is yaw in degrees: 90 turns Vector3.forward (0, 0, 1) to +x, so W then moves
        // along x, and 0 faces +z.
        agent.transform.rotation = Quaternion.Euler(0, facing, 0);
    }

    string Run(string args, string keys)
    {
        // The working directory is the temporary folder, so the program's relative paths land
        // there.
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{AppContext.BaseDirectory}Example.dll\" {args}")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Closing stdin lets the program see the end of input, and the whole output is read before
        // WaitForExit so a full pipe cannot block it.
        process.StandardInput.Write(keys);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void StartTargetsTheRecordingsObjectFromAReachablePlaceWithItsGesture()
    {
        var agent = Start();
        Assert.Equal(2, Room.scene);
        Assert.Equal(SimObjType.Television, agent.targetObjType);
        Assert.True(MLAgentsController.Euclidean2D(agent.transform.position, agent.targetObj.transform.position) > agent.maxStoppingDistance);
        Assert.Contains(agent.transform.position, agent.physicsController.getReachablePositions());
        Assert.Null(GameObject.Find("GestureModel"));
        Step(KeyCode.None);
        // Motion row i holds i;-i, so the last four observations are rows 10 and 20 of the 20-row
        // recording.
        Assert.Equal(new[] { 10f, -10f, 20f, -20f }, agent.GetObservations().Skip(27));
    }

    [Fact]
    public void CommandLineRunEndsEpisodesAndLogsTheirData()
    {
        // The expected r1 prefix of the data file matches the r1 folder of the -logFile path.
        var output = Run($"--test --maxstep 2 --logdata -logFile {dir}/results/r1/run_logs/p.log", ". . .");
        Assert.Contains("GesThor/SPL", output);
        Assert.Single(File.ReadAllLines(dir + "/Assets/Data/r1_data.json"));
        output = Run("--target-object Nope --internal-seed x", "");
        Assert.Contains("Nope is not a valid object type in GesThor.", output);
        Assert.Contains("Please provide a valid random seed", output);
    }

    [Fact]
    public void ObservationsHoldTheTargetAndTheNormalisedPose()
    {
        var agent = Start();
        Step(KeyCode.None);
        var obs = agent.GetObservations();
        // 20 target-type slots, 3 position values, 4 more values and the 4 gesture values; without
        // a gesture file the count drops to 27.
        Assert.Equal(20 + 3 + 4 + 4, obs.Count);
        Assert.Equal(1, obs[(int)TargetSimObjType.Television]);
        Assert.Equal(1, obs.Take(20).Sum());
        var p = agent.transform.position;
        // x and z are divided by 5 and y by 2.5, so a position of (2.5, 0.9, 2.5) gives (0.5,
        // 0.36, 0.5).
        Assert.Equal(new[] { p.x / 5, p.y / 2.5f, p.z / 5 }, obs.Skip(20).Take(3));
    }

    [Fact]
    public void ForwardMovesOrCollidesAndTurnsTurn()
    {
        var agent = Start();
        Place(agent, 2.5f, 2.5f, 90);
        Step(KeyCode.W);
        // From (2.5, 2.5) facing +x one W adds moveMagnitude to x, and the reward is the time
        // penalty alone.
        Assert.Equal(2.5f + agent.moveMagnitude, agent.transform.position.x, 4);
        Assert.Equal(rewards.timePenalty, agent.navMetrics.reward, 5);
        Place(agent, 4.9f, 2.5f, 90);
        Step(KeyCode.W);
        // At x 4.9 the move collides and x stays put; navMetrics.reward keeps summing over the
        // episode, giving two time penalties plus one collision penalty.
        Assert.Equal(4.9f, agent.transform.position.x, 4);
        Assert.Equal(1, agent.navMetrics.numCollisions);
        Assert.Equal(2 * rewards.timePenalty + rewards.collisionPenalty, agent.navMetrics.reward, 5);
        Step(KeyCode.A);
        // Each turn is 15 degrees: A takes 90 to 75, two D presses take 75 to 105.
        Assert.Equal(75, agent.transform.rotation.eulerAngles.y, 2);
        Step(KeyCode.D);
        Step(KeyCode.D);
        Assert.Equal(105, agent.transform.rotation.eulerAngles.y, 2);
        agent.smoothMovement = true;
        Place(agent, 2.5f, 2.5f, 90);
        Step(KeyCode.W);
        Assert.Equal(2.5f + agent.moveMagnitude, agent.transform.position.x, 4);
        Assert.Equal(2.5f, agent.transform.position.z, 4);
        Step(KeyCode.A);
        Assert.Equal(75, agent.transform.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void StopSucceedsOnlyInViewOfTheTarget()
    {
        var agent = Start();
        Place(agent, 4, 3.6f, 180);
        Step(KeyCode.S);
        // Facing away, a stop is penalised but the episode goes on.
        Assert.Equal(rewards.wrongStopPenalty + rewards.timePenalty, agent.navMetrics.reward, 5);
        Assert.Equal(0, agent.CompletedEpisodes);
        Place(agent, 4, 3.6f, 0);
        Step(KeyCode.S);
        // Facing the television, the second stop ends the episode, counted as a success on the
        // second stop, not the first.
        Assert.Equal(1, agent.CompletedEpisodes);
        var stats = Academy.Instance.StatsRecorder.stats;
        Assert.Equal(1, stats["GesThor/Success"]);
        Assert.Equal(0, stats["GesThor/Success_1STOP"]);
        Assert.Equal(1, stats["GesThor/Success_2STOP"]);
        Assert.Equal(1, stats["GesThor/Success_Go"]);

        // With forceRestartAtStop the wrong stop ends the episode as a failure; stats is the
        // dictionary fetched before this second Start.
        agent = Start(c => c.forceRestartAtStop = true);
        Place(agent, 4, 3.6f, 180);
        Step(KeyCode.S);
        Assert.Equal(1, agent.CompletedEpisodes);
        Assert.Equal(0, stats["GesThor/Success"]);
    }

    [Fact]
    public void KeysGiveTheirActions()
    {
        // A bare controller with no scene is enough for Heuristic.
        var agent = new MLAgentsController();
        foreach (var (key, action) in new[] { (KeyCode.W, 0), (KeyCode.A, 1), (KeyCode.D, 2), (KeyCode.S, 3), (KeyCode.None, 4) })
        {
            Input.keyDown = key;
            var actions = new ActionBuffers(new int[1]);
            agent.Heuristic(in actions);
            Assert.Equal(action, actions.DiscreteActions[0]);
        }
    }

    [Fact]
    public void MaxStepEndsTheEpisodeAndTheDataFileStartsAnew()
    {
        // No run id is given, so the data file's name has an empty prefix; its old content is
        // expected to be replaced in the first episode.
        var file = dir + "/Assets/Data/_data.json";
        File.WriteAllText(file, "old\n");
        var agent = Start(c => { c.MaxStep = 2; c.logPlayerData = true; });
        Step(KeyCode.None);
        Assert.Equal(0, agent.CompletedEpisodes);
        Step(KeyCode.None);
        Assert.Equal(1, agent.CompletedEpisodes);
        Assert.Equal("Television", JsonUtility.FromJson<NavPerformanceMeasurement>(File.ReadAllLines(file).Single()).targetObjType);
        // The episode end leaves a scene load pending; finishing it starts episode 2, counted in
        // GlobalInfo, which outlives the load, and its line is appended to the file.
        SceneManager.FinishPendingLoad();
        Assert.Equal(2, Room.globalInfo.EpisodeCount);
        Step(KeyCode.None);
        Step(KeyCode.None);
        Assert.Equal(2, File.ReadAllLines(file).Length);
    }

    [Fact]
    public void TargetSelectionPicksTargetTypesAndQuitsOnUndefined()
    {
        var agent = Start();
        for (var i = 0; i < 20; i++)
        {
            agent.SelectRandomTargetObj(agent.physicsSceneManager);
            Assert.True(Enum.IsDefined(typeof(TargetSimObjType), agent.targetSimObjPhysics.Type.ToString()));
        }
        agent.manualTargetSelection = true;
        agent.targetObjType = SimObjType.Apple;
        // With manual selection the preset targetObjType is used, and navMetrics records its name.
        agent.SelectTargetObj(agent.physicsSceneManager);
        Assert.Equal(SimObjType.Apple, agent.targetSimObjPhysics.Type);
        Assert.Equal("Apple", agent.navMetrics.targetObjType);

        var quit = false;
        Action onQuit = () => quit = true;
        // Application.quitting is static, so the handler is removed before asserting, keeping it
        // off later tests.
        Application.quitting += onQuit;
        agent.SelectTargetObjWithType(agent.physicsSceneManager, SimObjType.Undefined);
        Application.quitting -= onQuit;
        Assert.True(quit);
    }

    [Fact]
    public void FacingAwayRequiresTheIntervention()
    {
        var agent = Start(c => c.gestureSetup.useIntervention = true);
        // Facing away from the television at (4, 2) requires an intervention and counts the step
        // in stepsInIntervention; facing it clears the flag.
        Place(agent, 4, 2, 180);
        Step(KeyCode.None);
        Assert.True(agent.intervention.requireIntervention);
        Assert.Equal(1, agent.navMetrics.stepsInIntervention);
        Place(agent, 4, 2, 0);
        Step(KeyCode.None);
        Assert.False(agent.intervention.requireIntervention);
    }

    [Fact]
    public void DistanceAndNormalisingHelpers()
    {
        // Only x and z count: (3, 4) apart gives 5 although y differs by 4, and Manhattan gives 3
        // + 2 = 5.
        Assert.Equal(5, MLAgentsController.Euclidean2D(new Vector3(0, 5, 0), new Vector3(3, 9, 4)));
        Assert.Equal(5, MLAgentsController.Manhattan2D(new Vector3(0, 5, 0), new Vector3(-3, 9, 2)));
        var agent = new MLAgentsController();
        var p = new Vector3(1, 2, 3);
        // A new controller's unset dimensions leave points unchanged; once set, each axis is
        // divided by its own dimension.
        Assert.Equal(p, agent.NormalizeCoords(p));
        agent.navMetrics.sceneDimX = agent.navMetrics.sceneDimY = agent.navMetrics.sceneDimZ = 4;
        Assert.Equal(new Vector3(0.25f, 0.5f, 0.75f), agent.NormalizeCoords(p));
    }

    [Fact]
    public void WriteToCSVAppendsTheObservations()
    {
        var agent = Start();
        agent.cwd = dir;
        Write("data/o.csv", "first\n");
        Step(KeyCode.None);
        // WriteToCSV writes under cwd/data and appends, keeping the existing first line.
        agent.WriteToCSV("o.csv");
        Assert.Equal(new[] { "first", string.Join(",", agent.GetObservations()) }, File.ReadAllLines(dir + "/data/o.csv"));
    }

    [Fact]
    public void CamCaptureWritesThePngOfTheCamerasPixels()
    {
        var agent = Start();
        var color = new Color(1, 0.5f, 0);
        agent.colorCam.backgroundColor = color;
        agent.CamCapture(agent.colorCam);
        // The capture's name has an empty prefix, giving .png in Assets/Data; green 0.5 is stored
        // as 128 of 255.
        using var png = SKBitmap.Decode(dir + "/Assets/Data/.png");
        Assert.Equal((1280, 1280), (png.Width, png.Height));
        Assert.Equal(new SKColor(255, 128, 0), png.GetPixel(640, 7));
        var pixels = agent.CamCapturePixels(agent.colorCam);
        Assert.Equal(1280 * 1280, pixels.Length);
        Assert.True(pixels.All(p => p.Equals(color)));
    }

    [Fact]
    public void AMissingGestureFileIsLoggedAndLeavesNoGestureObservation()
    {
        File.Delete(dir + "/Assets/recordings/test/motions/r.csv");
        var error = new StringWriter();
        Console.SetError(error);
        var agent = Start();
        // Console.Error goes back to the process's stderr with AutoFlush, so later output is not
        // held in a buffer.
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        Assert.Contains("r.csv is not found", error.ToString());
        Step(KeyCode.None);
        Assert.Equal(27, agent.GetObservations().Count);
    }

    [Fact]
    public void MetricsRecordSuccessAndSplAndResetClearsTheEpisode()
    {
        var stats = Academy.Instance.StatsRecorder.stats;
        var metrics = new NavPerformanceMeasurement { episodeSuccess = true, minPathLength = 2, pathTravelled = 4, stopActions = 2, successEpisodes = 1 };
        metrics.LogEvaluationMetric(Academy.Instance.StatsRecorder, new MLAgentsController());
        Assert.Equal(1, stats["GesThor/Success"]);
        // 2 / 4 gives 0.5; a path shorter than the minimum still gives 1, not 2, and a failed
        // episode gives 0.
        Assert.Equal(0.5f, stats["GesThor/SPL"]);
        metrics.pathTravelled = 1;
        metrics.LogEvaluationMetric(Academy.Instance.StatsRecorder, new MLAgentsController());
        Assert.Equal(1, stats["GesThor/SPL"]);
        metrics.episodeSuccess = false;
        metrics.LogEvaluationMetric(Academy.Instance.StatsRecorder, new MLAgentsController());
        Assert.Equal(0, stats["GesThor/SPL"]);

        // ResetMeasurement clears the episode's fields but keeps the running successEpisodes
        // count.
        metrics.ResetMeasurement();
        Assert.False(metrics.episodeSuccess);
        Assert.Equal((0f, 0), (metrics.pathTravelled, metrics.stopActions));
        Assert.Equal(1, metrics.successEpisodes);
    }
}
