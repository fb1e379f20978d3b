/*
 * Scores a hit by its distance from the centre of the TargetPaper child, in rings 0.05 local units
 * wide.
 */
using System;
using UnityEngine;

public class ArcheryTarget : HittableObject
{
	public override int CalculateScore(RaycastHit hit)
	{
		Vector3 localHitPosition = this.transform.Find("TargetPaper").transform.InverseTransformPoint(hit.point);
		float ringSize = 0.05f;
		float hitMagnitude = (localHitPosition).magnitude;
		// A hit 0.12 from the centre gives 10 − 2 = 8; any hit 0.5 or more from the centre clamps
		// to 0.
		int score = (10 - (int)(hitMagnitude / ringSize));
		score = Math.Max(score, 0);
		Debug.Log("Hit: Ring " + score.ToString());
		return score;		
	}
}	
