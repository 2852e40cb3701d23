/*
 * Holds one episode's navigation measurements next to the scene's start data and reports them as
 * stats to a StatsRecorder. Success flags are sent as 1 or 0, and SPL and the success rate are
 * derived only at logging time. ResetMeasurement clears the per-episode values between episodes,
 * while successEpisodes and the start fields carry over.
 */
using System;
using UnityEngine;
using Unity.MLAgents;

// One episode's navigation measurements and the scene's start data.
[Serializable]
public class NavPerformanceMeasurement
{
    public string targetObjType;
    public Vector3 targetPos;
    public Vector3 startingPos;
    public Vector3 targetObjDim;
    public float sceneDimX, sceneDimY, sceneDimZ;
    public int num_rbs, num_spawnedobjects, num_reachablePos;

    public float minPathLength, pathTravelled, DTS, DTS_1STOP, reward;
    public int episodeLength, episodeLength1STOP, stopActions, numCollisions;
    public int stepsInIntervention, stepsInIntervention1STOP, forwardActionsInInterventions, turnActionsInInterventions;
    public bool episodeSuccess, episodeSuccess_1STOP, episodeSuccess_2STOP, episodeSuccess_3STOP, episodeSuccess_5STOP, episodeSuccess_10STOP;
    public bool episodeSuccess_Go, episodeSuccess_OpenClose, episodeSuccess_Bring;
    public int successEpisodes;

    // One stat a measurement.
    public void LogEvaluationMetric(StatsRecorder recorder, Agent agent)
    {
        // Every key gets the prefix, so DTS is recorded as "GesThor/DTS".
        void Add(string key, float value) => recorder.Add("GesThor/" + key, value);
        void Flag(string key, bool value) => Add(key, value ? 1 : 0);

        Flag("Success", episodeSuccess);
        Flag("Success_1STOP", episodeSuccess_1STOP);
        Flag("Success_2STOP", episodeSuccess_2STOP);
        Flag("Success_3STOP", episodeSuccess_3STOP);
        Flag("Success_5STOP", episodeSuccess_5STOP);
        Flag("Success_10STOP", episodeSuccess_10STOP);
        Flag("Success_Go", episodeSuccess_Go);
        Flag("Success_OpenClose", episodeSuccess_OpenClose);
        Flag("Success_Bring", episodeSuccess_Bring);
        // With success, a shortest path of 4 and 5 travelled gives 4 / 5 = 0.8; if only 3 is
        // recorded as travelled, the Max gives 4 / 4 = 1, so SPL stays at most 1, and a failed
        // episode gives 0.
        Add("SPL", (episodeSuccess ? 1 : 0) * minPathLength / Mathf.Max(minPathLength, pathTravelled));
        Add("DTS", DTS);
        Add("DTS_1STOP", DTS_1STOP);
        Add("MinPathLength", minPathLength);
        Add("PathTravelled", pathTravelled);
        Add("EpisodeLength", episodeLength);
        Add("EpisodeLength_1STOP", episodeLength1STOP);
        Add("StopActions", stopActions);
        Add("Collisions", numCollisions);
        Add("Reward", reward);
        Add("StepsInIntervention", stepsInIntervention);
        Add("StepsInIntervention_1STOP", stepsInIntervention1STOP);
        Add("ForwardActionsInInterventions", forwardActionsInInterventions);
        Add("TurnActionsInInterventions", turnActionsInInterventions);
        // The cast avoids integer division: 3 successes over 4 completed episodes gives 0.75
        // rather than 0.
        Add("SuccessRate", (float)successEpisodes / agent.CompletedEpisodes);
    }

    // Back to the start of an episode; the success count stays.
    public void ResetMeasurement()
    {
        // The start fields (target type and position, starting position, scene dimensions and
        // counts) are not touched here either.
        minPathLength = pathTravelled = DTS = DTS_1STOP = reward = 0;
        episodeLength = episodeLength1STOP = stopActions = numCollisions = 0;
        stepsInIntervention = stepsInIntervention1STOP = forwardActionsInInterventions = turnActionsInInterventions = 0;
        episodeSuccess = episodeSuccess_1STOP = episodeSuccess_2STOP = episodeSuccess_3STOP = episodeSuccess_5STOP = episodeSuccess_10STOP = false;
        episodeSuccess_Go = episodeSuccess_OpenClose = episodeSuccess_Bring = false;
    }
}
