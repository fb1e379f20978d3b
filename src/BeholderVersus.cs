/*
 * Runs a two-player target mode: the target is steered with the keyboard while shots are fired at
 * it. A hit gives player two a point, a miss gives player one a point, and the game ends once
 * either score reaches 5. OnGameLoaded reads tuning values from the game arguments into the
 * target's Rigidbody. FixedUpdate turns held keys into impulses and bounces the target back
 * whenever it leaves the visible area, blocking steering until movementBlockedUntil.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;
using DG.Tweening;

public class BeholderVersus: GameController
{
    public float ForcePerTick = 1.0f;
    public float BeholderMass = 2;
    public float BeholderDrag = 2;

    /// <summary>
    /// Seconds steering stays blocked after a bounce; OnGameLoaded overwrites this and the fields
    /// above from the game arguments.
    /// </summary>
    public float BouncingTimeout = 1;

    /// <summary>
    /// Ends on points instead of shot count: at 5-3 no more shots are allowed, whatever shotsTaken
    /// says.
    /// </summary>
    protected override bool HasMoreShots => playerOneResult.score < 5 && playerTwoResult.score < 5;
    protected override int numArrows => 5;

    private Beholder beholder;
    private Vector3 beholderBasePosition;
    private DateTime movementBlockedUntil;

    private bool hasGameStarted;

    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        base.OnArrowImpact(hitPositionScreen);
        if (FindObjectAtImpact(hitPositionScreen, out HittableObject hitObject, out RaycastHit hit))
        {
            beholder.OnHit(hit);
            // Each hit halves the target's speed, so a target moving at 4 units/s continues at 2.
            beholder.GetComponent<Rigidbody>().linearVelocity /= 2;
            AddScore(false, 1);
        }
        else
        {
            beholder.OnMiss();
            AddScore(true, 1);
        }

        if (!HasMoreShots)
        {
            FinishGame();
        }
    }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);

        hasGameStarted = true;
    }

    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        base.OnGameLoaded(gameArgs);

        ForcePerTick = gameArgs.GetFloatOrDefault("forcePerTick", 1);

        BeholderMass = gameArgs.GetFloatOrDefault("beholderMass", 2);
        BeholderDrag = gameArgs.GetFloatOrDefault("beholderDrag", 2);

        float beholderScale = gameArgs.GetFloatOrDefault("targetSize", 1);

        BouncingTimeout = gameArgs.GetFloatOrDefault("bouncingTimeout", 2);

        beholder = transform.Find("Beholder").GetComponent<Beholder>();
        beholderBasePosition = beholder.transform.position;
        beholder.transform.localScale = Vector3.one * beholderScale;

        var rigidBody = beholder.GetComponent<Rigidbody>();

        rigidBody.mass = BeholderMass;
        rigidBody.linearDamping = BeholderDrag;
    }

    protected override void OnPauseChanged(bool isPaused)
    {
        base.OnPauseChanged(isPaused);
    }

    /// <summary>
    /// Runs per physics step: each held key adds an impulse of ForcePerTick, so with ForcePerTick 1
    /// and mass 2 every step adds 0.5 units/s, which linearDamping then bleeds off.
    /// </summary>
    public void FixedUpdate()
    {
        if (!beholder)
        {
            return;
        }

        if (Singleton<PauseManager>.Instance.IsPaused)
        {
            return;
        }

        var rigidBody = beholder.GetComponent<Rigidbody>();

        if (DateTime.Now >= movementBlockedUntil)
        {
            GetComponentInChildren<Animator>().SetBool("CanMove", true);

            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow))
            {
                rigidBody.AddForce(Vector3.down * ForcePerTick, ForceMode.Impulse);
            }
            // Left keys push towards +z and right keys towards -z; the bounce below uses the same
            // mapping, giving a screen-left exit a negative z velocity.
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow))
            {
                rigidBody.AddForce(Vector3.forward * ForcePerTick, ForceMode.Impulse);
            }
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow))
            {
                rigidBody.AddForce(Vector3.up * ForcePerTick, ForceMode.Impulse);
            }
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow))
            {
                rigidBody.AddForce(Vector3.back * ForcePerTick, ForceMode.Impulse);
            }
        }

        Vector3 beholderCenter = beholder.GetComponentInChildren<Renderer>().bounds.center;
        Vector3 screenPos = Camera.main.WorldToViewportPoint(beholderCenter);
        // Viewport coordinates run 0 to 1; the bottom 7.5% counts as outside, so the target is
        // kept above that strip.
        if (screenPos.x < 0 || screenPos.x > 1 || screenPos.y < 0.075 || screenPos.y > 1)
        {
            if (!hasGameStarted)
            {
                // Before the game starts the target is snapped back to where it was placed, but
                // its velocity is still reflected.
                beholder.transform.position = beholderBasePosition;
            }

            if (screenPos.x < 0 || screenPos.x > 1)
            {
                // The sign is forced to point back into view and the magnitude raised to at least
                // 1: leaving left with z speed 0.3 gives -1, with 3 gives -3; an exact zero stays
                // zero.
                var relevantAxis = screenPos.x < 0 ? -Math.Abs(rigidBody.linearVelocity.z) : Math.Abs(rigidBody.linearVelocity.z);
                if (relevantAxis > -1 && relevantAxis < 0)
                {
                    relevantAxis = -1;
                }
                else if (relevantAxis > 0 && relevantAxis < 1)
                {
                    relevantAxis = 1;
                }

                rigidBody.linearVelocity = new Vector3(rigidBody.linearVelocity.x, rigidBody.linearVelocity.y, relevantAxis);
            }
            if (screenPos.y < 0.075 || screenPos.y > 1)
            {
                // Same rule for height: below the margin the y speed becomes upward, above the top
                // it becomes downward.
                var relevantAxis = screenPos.y < 0.075 ? Math.Abs(rigidBody.linearVelocity.y) : -Math.Abs(rigidBody.linearVelocity.y);
                if (relevantAxis > -1 && relevantAxis < 0)
                {
                    relevantAxis = -1;
                }
                else if (relevantAxis > 0 && relevantAxis < 1)
                {
                    relevantAxis = 1;
                }
                
                rigidBody.linearVelocity = new Vector3(rigidBody.linearVelocity.x, relevantAxis, rigidBody.linearVelocity.z);
            }
            // Every step spent outside restarts the block, so steering only resumes
            // BouncingTimeout seconds after the target is back inside.
            movementBlockedUntil = DateTime.Now + TimeSpan.FromSeconds(BouncingTimeout);
            beholder.makeDizzy();
        }
    }
}
