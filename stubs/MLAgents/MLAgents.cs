// Stand-in for Unity ML-Agents (Unity.MLAgents): the Academy steps every enabled agent. No trainer
// or model is here, so each step's action comes from the agent's Heuristic. Not ML-Agents itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;

namespace Unity.MLAgents
{
    public class Academy
    {
        public static Academy Instance { get; } = new Academy();
        public StatsRecorder StatsRecorder { get; } = new StatsRecorder();
        internal readonly List<Agent> agents = new List<Agent>();

        /// <summary>
        /// Steps only when the host calls this, whereas the ML-Agents Academy by default steps
        /// itself on each FixedUpdate.
        /// </summary>
        public void EnvironmentStep()
        {
            foreach (var agent in agents.ToArray())
                if (agents.Contains(agent))
                    agent.Step();
        }
    }

    // Prints and keeps each stat, as the trainer's summary would.
    public class StatsRecorder
    {
        public readonly Dictionary<string, float> stats = new Dictionary<string, float>();

        public void Add(string key, float value)
        {
            // Only the latest value for each key is kept, whereas ML-Agents by default averages
            // the values added within a summary period.
            stats[key] = value;
            Console.WriteLine($"{key}: {value}");
        }
    }

    public class Agent : MonoBehaviour
    {
        public int MaxStep;
        public int StepCount { get; private set; }
        public int CompletedEpisodes { get; private set; }
        float cumulativeReward;
        readonly VectorSensor sensor = new VectorSensor();

        protected virtual void OnEnable()
        {
            Academy.Instance.agents.Add(this);
            Initialize();
            OnEpisodeBegin();
        }

        protected virtual void OnDisable()
        {
            Academy.Instance.agents.Remove(this);
        }

        public virtual void Initialize() { }
        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        public void AddReward(float increment)
        {
            cumulativeReward += increment;
        }

        public void EndEpisode()
        {
            CompletedEpisodes++;
            StepCount = 0;
            cumulativeReward = 0;
            OnEpisodeBegin();
        }

        public IReadOnlyList<float> GetObservations() => sensor.observations;

        internal void Step()
        {
            sensor.observations.Clear();
            CollectObservations(sensor);
            // The buffer always has a single discrete branch, whereas ML-Agents sizes action
            // buffers from the behaviour's action spec.
            var actions = new ActionBuffers(new int[1]);
            Heuristic(in actions);
            StepCount++;
            OnActionReceived(actions);
            if (MaxStep > 0 && StepCount >= MaxStep)
                EndEpisode();
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        internal readonly List<float> observations = new List<float>();

        public void AddObservation(IEnumerable<float> observation) => observations.AddRange(observation);
        public void AddObservation(Vector3 observation) => observations.AddRange(new[] { observation.x, observation.y, observation.z });
        public void AddObservation(Quaternion observation) => observations.AddRange(new[] { observation.x, observation.y, observation.z, observation.w });

        public void AddOneHotObservation(int index, int range) => observations.AddRange(Enumerable.Range(0, range).Select(i => i == index ? 1f : 0f));
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSegment<T>
    {
        readonly T[] array;

        public ActionSegment(T[] array)
        {
            this.array = array;
        }

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }
    }

    public readonly struct ActionBuffers
    {
        public ActionSegment<int> DiscreteActions { get; }

        public ActionBuffers(int[] discreteActions)
        {
            DiscreteActions = new ActionSegment<int>(discreteActions);
        }
    }
}
