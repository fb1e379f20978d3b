// Stand-in for the Pegasus asset (flythroughs): a PegasusManager moves its m_target along the
// path through its child transforms (the points of interest, in order) at a fixed 5 units per
// second of scaled time. It starts its flythrough when it starts; a flythrough that reaches the
// last point is Finished. The target faces along the path.
using System.Collections.Generic;
using UnityEngine;

namespace Pegasus
{
    public class PegasusConstants
    {
        public enum FlythroughState { Stopped, Started, Paused, Finished }
    }

    /// <summary>Names the Animator of a flythrough's target.</summary>
    public class PegasusAnimator : MonoBehaviour
    {
        public Animator m_animator;
    }

    public class PegasusManager : MonoBehaviour
    {
        private const float Speed = 5f;

        public GameObject m_target;
        public PegasusConstants.FlythroughState m_currentState = PegasusConstants.FlythroughState.Stopped;
        public float m_totalDistanceTravelledPct;

        private readonly List<Vector3> points = new List<Vector3>();
        private float pathLength;
        private float travelled;

        private void Start()
        {
            InitialiseFlythrough();
            StartFlythrough();
        }

        private void Update()
        {
            if (m_currentState != PegasusConstants.FlythroughState.Started) return;
            MoveTo(travelled + Speed * Time.deltaTime);
            if (travelled >= pathLength) m_currentState = PegasusConstants.FlythroughState.Finished;
        }

        /// <summary>Reads the path from the points where they are now and puts the target at its start.</summary>
        public void InitialiseFlythrough()
        {
            points.Clear();
            foreach (Transform poi in transform) if (m_target == null || poi != m_target.transform) points.Add(poi.position);
            pathLength = 0f;
            for (int i = 1; i < points.Count; i++) pathLength += Vector3.Distance(points[i - 1], points[i]);
            m_currentState = PegasusConstants.FlythroughState.Stopped;
            MoveTo(0f);
        }

        /// <summary>Starts the flythrough, from the start of the path if fromStart is set.</summary>
        public void StartFlythrough(bool fromStart = false)
        {
            if (fromStart) MoveTo(0f);
            m_currentState = PegasusConstants.FlythroughState.Started;
        }

        public void StopFlythrough() => m_currentState = PegasusConstants.FlythroughState.Stopped;

        public void PauseFlythrough()
        {
            if (m_currentState == PegasusConstants.FlythroughState.Started) m_currentState = PegasusConstants.FlythroughState.Paused;
        }

        public void ResumeFlythrough()
        {
            if (m_currentState == PegasusConstants.FlythroughState.Paused) m_currentState = PegasusConstants.FlythroughState.Started;
        }

        public void StepTargetForward(float distance) => MoveTo(travelled + distance);

        /// <summary>Moves the target back along the path (1 unit unless told).</summary>
        public void StepTargetBackward(float distance = 1f) => MoveTo(travelled - distance);

        private void MoveTo(float distance)
        {
            travelled = Mathf.Clamp(distance, 0f, pathLength);
            m_totalDistanceTravelledPct = pathLength > 0f ? travelled / pathLength : 1f;
            if (m_target == null || points.Count == 0) return;
            float left = travelled;
            for (int i = 1; i < points.Count; i++)
            {
                float leg = Vector3.Distance(points[i - 1], points[i]);
                if (left <= leg)
                {
                    m_target.transform.position = Vector3.Lerp(points[i - 1], points[i], leg > 0f ? left / leg : 1f);
                    if (leg > 0f) m_target.transform.rotation = Quaternion.LookRotation(points[i] - points[i - 1]);
                    return;
                }
                left -= leg;
            }
            m_target.transform.position = points[points.Count - 1];
        }
    }
}
