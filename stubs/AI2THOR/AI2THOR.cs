// Stand-in for AI2-THOR's scene classes and its first-person agent, worked out from the room's objects:
// reachable grid, moves, collision, visibility and paths on the floor plane. Not AI2-THOR itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public enum SimObjType
{
    Undefined,
    Apple, Tomato, Bread, Knife, Fork, Spoon, Potato, Plate, Cup, Television,
    Newspaper, Remote, Sofa, Clock, Bed, Poster, Plunger, Paper, Towel, Shower,
    CounterTop, Fridge
}

public class SimObjPhysics : MonoBehaviour
{
    public SimObjType Type;
    public GameObject BoundingBox;
}

public class PhysicsSceneManager : MonoBehaviour
{
    public Dictionary<string, SimObjPhysics> ObjectIdToSimObjPhysics = new Dictionary<string, SimObjPhysics>();
    public List<GameObject> SpawnedObjects = new List<GameObject>();
    public List<Rigidbody> rbsInScene = new List<Rigidbody>();

    void Awake()
    {
        SetupScene();
    }

    // Gathers the scene's objects; ids begin with the type's name.
    public void SetupScene()
    {
        ObjectIdToSimObjPhysics.Clear();
        SpawnedObjects.Clear();
        rbsInScene.Clear();
        foreach (var sop in FindObjectsOfType<SimObjPhysics>())
        {
            // Ids here are the type and the count gathered so far, such as "Apple|0"; AI2-THOR
            // builds an object's id from its type and position instead.
            ObjectIdToSimObjPhysics[sop.Type + "|" + ObjectIdToSimObjPhysics.Count] = sop;
            SpawnedObjects.Add(sop.gameObject);
            var rb = sop.GetComponent<Rigidbody>();
            if (rb != null)
                rbsInScene.Add(rb);
        }
    }
}

public class AgentManager : MonoBehaviour
{
    public Bounds SceneBounds;
}

public static class ListExtensions
{
    public static void Shuffle_<T>(IList<T> list)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class PhysicsRemoteFPSAgentController : MonoBehaviour
    {
        /// <summary>
        /// The grid step is fixed in this stub, whereas AI2-THOR takes the grid size from its
        /// initialization settings.
        /// </summary>
        const float GridSize = 0.25f;
        public float maxVisibleDistance = 1.5f;
        public bool mapView;

        public void ToggleMapView()
        {
            mapView = !mapView;
        }

        static bool Inside(Vector3 center, Vector3 size, Vector3 p)
        {
            return Mathf.Abs(p.x - center.x) < size.x / 2 && Mathf.Abs(p.z - center.z) < size.z / 2;
        }

        // Whether a point lies inside the scene bounds and outside every object's box, on the floor plane.
        static Func<Vector3, bool> FreeTest()
        {
            var bounds = FindObjectOfType<AgentManager>().SceneBounds;
            var boxes = FindObjectOfType<PhysicsSceneManager>().SpawnedObjects.Select(o => o.GetComponent<SimObjPhysics>().BoundingBox).ToArray();
            return p => Inside(bounds.center, bounds.size, p) && !boxes.Any(b => Inside(b.transform.position, b.GetComponent<BoxCollider>().size, p));
        }

        public Vector3[] getReachablePositions()
        {
            var bounds = FindObjectOfType<AgentManager>().SceneBounds;
            var positions = new List<Vector3>();
            var free = FreeTest();
            for (var i = 0; i * GridSize <= bounds.size.x; i++)
                for (var k = 0; k * GridSize <= bounds.size.z; k++)
                {
                    var p = new Vector3(bounds.min.x + i * GridSize, transform.position.y, bounds.min.z + k * GridSize);
                    if (free(p))
                        positions.Add(p);
                }
            return positions.ToArray();
        }

        public void RandomlyMoveAgent(int seed)
        {
            var random = new System.Random(seed);
            var positions = getReachablePositions();
            transform.position = positions[random.Next(positions.Length)];
            transform.rotation = Quaternion.Euler(0, 90 * random.Next(4), 0);
        }

        public bool CheckIfAgentCanMove(float moveMagnitude)
        {
            return FreeTest()(transform.position + transform.forward * moveMagnitude);
        }

        // Within maxDistance on the floor plane and inside half the camera's field of view of where the agent faces.
        public bool isSimObjVisible(Camera agentCamera, SimObjPhysics sop, float maxDistance, Plane[] planes)
        {
            // The planes argument is ignored and nothing blocks the view in this stub, whereas
            // AI2-THOR checks the object against the camera's view and tests for occlusion.
            var toObject = sop.transform.position - transform.position;
            toObject.y = 0;
            var facing = transform.forward;
            facing.y = 0;
            return Vector3.Magnitude(toObject) <= maxDistance && Vector3.Angle(facing, toObject) <= agentCamera.fieldOfView / 2;
        }

        // Shortest path over the free grid from initialPosition to a point within allowedError of the object;
        // no corners when there is none.
        public NavMeshPath GetSimObjectNavMeshTarget(SimObjPhysics sop, Vector3 initialPosition, Quaternion initialRotation, float allowedError)
        {
            // The initialRotation argument is ignored and the path is found by a grid search,
            // whereas AI2-THOR computes it on Unity's NavMesh.
            var path = new NavMeshPath();
            var target = sop.transform.position;
            var distance = new Dictionary<(int, int), float> { [(0, 0)] = 0 };
            var previous = new Dictionary<(int, int), (int, int)>();
            var queue = new PriorityQueue<(int, int), float>();
            var free = FreeTest();
            queue.Enqueue((0, 0), 0);
            Vector3 At((int, int) n) => initialPosition + new Vector3(n.Item1 * GridSize, 0, n.Item2 * GridSize);
            while (queue.TryDequeue(out var node, out var d))
            {
                if (d > distance[node])
                    continue;
                if (MathF.Sqrt(MathF.Pow(At(node).x - target.x, 2) + MathF.Pow(At(node).z - target.z, 2)) <= allowedError)
                {
                    var corners = new List<Vector3> { At(node) };
                    for (; previous.ContainsKey(node); node = previous[node])
                        corners.Insert(0, At(previous[node]));
                    path.corners = corners.ToArray();
                    break;
                }
                for (var dx = -1; dx <= 1; dx++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        var next = (node.Item1 + dx, node.Item2 + dz);
                        var nd = d + GridSize * MathF.Sqrt(dx * dx + dz * dz);
                        if (free(At(next)) && (!distance.TryGetValue(next, out var old) || nd < old))
                        {
                            distance[next] = nd;
                            previous[next] = node;
                            queue.Enqueue(next, nd);
                        }
                    }
            }
            return path;
        }
    }
}
