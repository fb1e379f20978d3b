/*
 * Shows targets at random screen positions in front of the camera, with a 1 s pause between
 * targets. Each target stands until it is hit or until targetActiveDuration passes. Spawn points
 * are spread out by rejecting any point near earlier ones, and a per-target coroutine times the
 * target out. Discarding stops that coroutine and drops the target under gravity, and hits are
 * scored by the target itself and marked by colour.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StaticTargets : SpawningObjectsGameController
{
    private IEnumerator timeoutWait;
    private List<Vector2> previousSpawnPoints;

    public float gamePlane = 5;
    protected override float RespawnDurationAfterTimeout => 1;
    protected override float RespawnDurationAfterArrow => 1;

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        // The list is created before the base start, which spawns the first target at once.
        previousSpawnPoints = new List<Vector2>();
        base.OnGameStart(gameArgs);
    }

    private bool isCloseToOldPoint(Vector2 newPoint)
    {
        foreach (Vector2 point in previousSpawnPoints)
        {
            // New points must be more than 0.2 viewport units from every earlier point. The list
            // is kept until no free point can be found, and is then cleared.
            if (Math.Abs((point - newPoint).magnitude) <= 0.2) {
                return true;
            }
        }
        return false;
    }

    protected override void onAfterSpawn(GameObject target)
    {
        Vector2 spawnPointViewport;
        int attempts = 0;

        do {
            // After 100 rejected tries, the list is cleared on each further try, so the next point
            // is accepted.
            if (attempts++ >= 100) {
                previousSpawnPoints.Clear();
            }
            // x stays within [0.1, 0.9] of the viewport, and y keeps a margin of 0.1 × targetSize,
            // for example [0.05, 0.95] at size 0.5.
            float margin = 0.1f * targetSize;
            float availableSpace = (1 - margin * 2);
            spawnPointViewport = new Vector2(0.1f + (UnityEngine.Random.value * 0.8f), margin + (UnityEngine.Random.value * availableSpace));
        } while(isCloseToOldPoint(spawnPointViewport));

        previousSpawnPoints.Add(spawnPointViewport);

        Vector3 spawnPointWorld = new Vector3(spawnPointViewport.x, spawnPointViewport.y, gamePlane);

        Camera camera = Camera.main;

        // The point is placed gamePlane units in front of the camera.
        spawnPointWorld = camera.ViewportToWorldPoint(spawnPointWorld);
            
        target.transform.position = spawnPointWorld;

        // The target is turned 180° about y from the camera's orientation so it faces the camera.
        target.transform.rotation = camera.transform.rotation * Quaternion.Euler(0, 180, 0);

        timeoutWait = timeoutCoroutine();
        StartCoroutine(timeoutWait);
    }

    protected override void onTargetDiscard(GameObject target)
    {
        base.onTargetDiscard(target);
        target.GetComponent<HittableObject>().DisableFutureHits();
        target.GetComponent<Rigidbody>().useGravity = true;

        // Stopping the stored coroutine keeps a discarded target from being timed out later.
        StopCoroutine(timeoutWait);
    }

    protected override void onTargetHit(HittableObject target, RaycastHit hit)
    {
        int targetScore = target.CalculateScore(hit);
        // A score of 10 is labelled X. Scores of 9 or more show yellow, 0 shows red, and the rest
        // show white.
        string label = targetScore == 10 ? "X" : null;
 
        Color color = GaltedorColors.GALTEDOR_WHITE;
        if (targetScore >= 9){
            color = GaltedorColors.GALTEDOR_YELLOW;
        } else if (targetScore == 0) {
            color = GaltedorColors.GALTEDOR_RED;
        }

        AddScore(targetScore, label, color);

        target.ApplyForceOnHit(hit.point, 10);
    }

    private IEnumerator timeoutCoroutine()
    {
        yield return new WaitForSeconds(targetActiveDuration);
        timeoutTarget();
    }
}
