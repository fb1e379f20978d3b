/*
 * Throws coins into view from regions just off the screen edges and scores arrow hits on them.
 * OnGameStart reads tuning factors, points gravity toward the bottom of the screen and then hands
 * over to the base controller. Each spawned coin passes through onAfterSpawn, which places it,
 * launches it with an impulse and sets its hit factors, spin and visibility callback. A coin
 * leaving the view times out the target through onCoinInvisible, while onTargetHit and
 * onTargetMiss clear that callback first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using DG.Tweening;

public class CoinToss : SpawningObjectsGameController
{

    /// <summary>
    /// Viewport depth, in world units from the camera, at which coins start, aim and feel gravity.
    /// </summary>
    public float gamePlane = 5f;
    float rotationFactor;
    public float BaseForce = 11f;
    float forceFactor = 1f;
    protected float frontHitFactor;
    protected float backHitFactor;
    protected float ringHitFactor;

    /// <summary>
    /// Spawn sections not yet used; onAfterSpawn removes one per coin, so a section does not repeat
    /// while entries remain.
    /// </summary>
    List<int> positionOrder = new List<int>() { 0, 1, 2, 3, 4, 5 };

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        rotationFactor = gameArgs.GetFloatOrDefault("rotationFactor", 0);
        forceFactor = gameArgs.GetFloatOrDefault("forceFactor", 1);
        var gravityFactor = gameArgs.GetFloatOrDefault("gravityFactor", 1);
        frontHitFactor = gameArgs.GetFloatOrDefault("frontHitFactor", 1);
        backHitFactor = gameArgs.GetFloatOrDefault("backHitFactor", 1);
        ringHitFactor = gameArgs.GetFloatOrDefault("ringHitFactor", 1);

        // Gravity points from the top to the bottom of the view at gamePlane depth, so coins fall
        // toward the screen bottom even with a tilted camera; its length is 9.81 times
        // gravityFactor.
        Physics.gravity = (Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0, gamePlane)) - Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 1, gamePlane))).normalized * 9.81f * gravityFactor;

        positionOrder.Sort((i1, i2) =>
        {
            return (int)(UnityEngine.Random.value * 1000000);
        });

        base.OnGameStart(gameArgs);
    }

    protected override void onAfterSpawn(GameObject target)
    {
        var mainCamera = Camera.main;
        var randomIndex = UnityEngine.Random.Range(0, positionOrder.Count);
        var sectionIndex = positionOrder[randomIndex];
        positionOrder.RemoveAt(randomIndex);
        float startX, startY, endX;
        Vector3 forceFactors = new Vector3(1, 1, 1);

        switch (sectionIndex)
        {
            //bottom, left, middle
            case 1:
                // Bottom sections start 10% below the view, and side sections start 10% past the
                // left or right edge.
                startY = -0.1f;
                // With a random value of 0.5, startX is 0.35 and endX lies between 0.40 and 0.50.
                startX = 0.25f + UnityEngine.Random.value * 0.2f;
                endX = startX + 0.05f + 0.1f * UnityEngine.Random.value;
                break;
            //bottom, right, middle
            case 2:
                startY = -0.1f;
                startX = 0.75f - UnityEngine.Random.value * 0.2f;
                endX = startX - -0.05f - 0.1f * UnityEngine.Random.value;
                break;
            //bottom, left, far
            case 0:
                startY = -0.1f;
                startX = 0.05f + UnityEngine.Random.value * 0.2f;
                endX = startX + 0.05f + 0.2f * UnityEngine.Random.value;
                break;
            //bottom, right, far
            case 3:
                startY = -0.1f;
                startX = 0.95f - UnityEngine.Random.value * 0.2f;
                endX = startX - 0.05f - 0.2f * UnityEngine.Random.value;
                break;
            //left, upper
            case 4:
                startX = -0.1f;
                startY = 0.25f + UnityEngine.Random.value * 0.3f;
                endX = 0.05f + UnityEngine.Random.value * 0.4f;
                // Side throws keep 75% of the sideways and depth push and 90% of the upward push
                // of the aimed direction.
                forceFactors = new Vector3(0.75f, 0.9f, 0.75f);
                break;
            //right, upper
            default:
                startX = 1.1f;
                startY = 0.25f + UnityEngine.Random.value * 0.3f;
                endX = 0.95f - UnityEngine.Random.value * 0.4f;
                forceFactors = new Vector3(0.75f, 0.9f, 0.75f);
                break;
        }

        var startPos = Camera.main.ViewportToWorldPoint(new Vector3(startX, startY, gamePlane));
        // The aim point lies on the top edge of the view, so every throw heads upward.
        var endPos = Camera.main.ViewportToWorldPoint(new Vector3(endX, 1, gamePlane));
        target.transform.position = startPos;
        // Turns the coin 180 degrees about the camera's up axis so its face points back at the
        // camera.
        target.transform.rotation = mainCamera.transform.rotation * Quaternion.Euler(0, 180, 0);

        var force = (endPos - startPos).normalized;
        force.Scale(forceFactors);
        // Impulse varies from 95% to 105% of BaseForce times forceFactor; with the defaults 11 and
        // 1 it falls between 10.45 and 11.55.
        var forceMagnitude = (0.95f + UnityEngine.Random.value * 0.1f) * BaseForce * forceFactor;
        target.GetComponent<Rigidbody>().AddForce(force * forceMagnitude, ForceMode.Impulse);

        var flippableCoin = target.GetComponent<FlippableCoin>();
        flippableCoin.FrontHitFactor = this.frontHitFactor;
        flippableCoin.BackHitFactor = this.backHitFactor;
        flippableCoin.RingHitFactor = this.ringHitFactor;
        // Spin is set only for a positive rotationFactor, and the random sign lets coins flip
        // either way.
        if (rotationFactor > 0)
        {
            var rotation = new Vector3(360, 0, 0);
            if (UnityEngine.Random.value >= 0.5)
            {
                rotation = new Vector3(-360, 0, 0);
            }
            flippableCoin.RotationSpeed = rotation * rotationFactor;
        }

        flippableCoin.OnBecameInvisibleNotifier = onCoinInvisible;

    }

    protected override void onTargetDiscard(GameObject target)
    {
        base.onTargetDiscard(target);
        // Schedules the controller's active target for destruction five seconds later, while the
        // discarded target stops taking hits.
        Destroy(activeTarget, 5f);
        target.GetComponent<HittableObject>()?.DisableFutureHits();
    }

    protected override void onTargetHit(HittableObject target, RaycastHit hit)
    {
        var score = target.CalculateScore(hit);
        this.AddScore(score);

        var coin = target.GetComponent<FlippableCoin>();
        // Stops the spin before the coin is knocked back with force 10 at the hit point.
        coin.RotationSpeed = Vector3.zero;

        target.ApplyForceOnHit(hit.point, 10);
        target.DisableFutureHits();

        // Shrinks the coin to nothing over three seconds and destroys it when the tween ends.
        target.transform.DOScale(Vector3.zero, 3).OnComplete(() =>
        {
            Destroy(target.gameObject);
        });

        // Keeps the hit coin from timing out the target when it later leaves the view.
        coin.OnBecameInvisibleNotifier = null;

    }

    protected override void onTargetMiss(GameObject activeTarget, RaycastHit hit)
    {
        base.onTargetMiss(activeTarget, hit);

        activeTarget.GetComponent<HittableObject>().OnBecameInvisibleNotifier = null;
    }

    void onCoinInvisible(GameObject coin)
    {
        this.timeoutTarget();
    }

}
