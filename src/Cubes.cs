/*
 * Builds a wall, pyramid, triangle or solid block of cubes that fly in from a ring around the
 * container, then lets arrows knock them over. OnGameLoaded places the camera and picks a builder.
 * Each builder computes grid positions and calls instantiateCube, which tweens a cube in with
 * physics off and counts it. cubeMoveDone counts arrivals and, on the last one, turns on gravity
 * and colliders for all cubes. Marked top cubes are watched in FixedUpdate and removed once low
 * enough, and checkSuccess ends the game when none remain or after the shots run out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

public class Cubes : GameController
{
    public GameObject CubePrefab;
    public Material MaterialAlt;
    public List<Material> BaseMaterials;
    private GameObject cubesContainer;
    /// <summary>
    /// Special cubes still standing; FixedUpdate removes them once they drop, and an empty list
    /// lets checkSuccess finish the game.
    /// </summary>
    private List<GameObject> checkCubes = new List<GameObject>();
    private const float heightOffset = 0.75f;
    /// <summary>
    /// numCubes counts spawned cubes and cubesInitialized counts finished fly-ins; physics starts
    /// when they match.
    /// </summary>
    private int numCubes;
    private int cubesInitialized;
    private float hitForce = 15f;
    private float specialMassFactor = 2.5f;
    private float cubeOffset = 1.6f;
    /// <summary>
    /// Multiplies both target positions and cube size.
    /// </summary>
    private float scaleFactor = 1.5f;
    /// <summary>
    /// Added after scaling; wall and triangle shift it along x by the camera mode's integer value.
    /// </summary>
    private Vector3 globalOffset = new Vector3(0, 0, 0);

    public GameObject cubeDestroyEffect;

    private CameraMode cameraMode;
    private float cameraSpeed;

    protected override int numArrows
    {
        get
        {
            return 10;
        }
    }

    public Cubes()
    {
        // Each arrow subtracts 10 from this in OnArrowImpact.
        this.initialScore = 100;
    }

    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        base.OnGameLoaded(gameArgs);
        // Requires a child named "Cubes"; every cube and effect is parented to it.
        this.cubesContainer = this.transform.Find("Cubes").gameObject;

        this.cubesInitialized = 0;

        var shape = gameArgs.GetStringOrDefault("shape", "wall");
        this.cubeOffset = gameArgs.GetFloatOrDefault("cubeOffset", 1.6f);
        this.scaleFactor = gameArgs.GetFloatOrDefault("scaleFactor", 1.5f);
        this.cameraMode = (CameraMode)gameArgs.GetIntOrDefault("cameraMode", 1);
        this.cameraSpeed = gameArgs.GetFloatOrDefault("cameraSpeed", 0);

        var mainCamera = Camera.main;
        switch (cameraMode)
        {
            case CameraMode.STATIC:
                // Static mode ignores cameraSpeed; the orbit modes keep the argument, and
                // ORBIT_OUTSIDE sits five units further back.
                this.cameraSpeed = 0;
                mainCamera.transform.localPosition = new Vector3(0, 3, -18);
                mainCamera.transform.localRotation = Quaternion.Euler(-6, 0, 0);
                break;
            case CameraMode.ORBIT_INSIDE:
                mainCamera.transform.localPosition = new Vector3(0, 3, -18);
                mainCamera.transform.localRotation = Quaternion.Euler(0, 0, 0);
                break;
            case CameraMode.ORBIT_OUTSIDE:
                mainCamera.transform.localPosition = new Vector3(0, 3, -23);
                mainCamera.transform.localRotation = Quaternion.Euler(0, 0, 0);
                break;
        }
        var cameraOrbit = GameObject.FindObjectOfType<CameraOrbit>();
        cameraOrbit.RotationSpeed = cameraSpeed;

        switch (shape)
        {
            case "pyramid":
                this.buildShapePyramid(gameArgs);
                break;
            case "triangle":
                this.buildShapeTriangle(gameArgs);
                break;
            case "cube":
                this.buildShapeCube(gameArgs);
                break;
            default:
                this.buildShapeWall(gameArgs);
                break;
        }
    }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);
        StartCoroutine(checkSuccess());
    }

    private void buildShapeWall(StartGameMessageArgs gameArgs)
    {
        var width = gameArgs.GetIntOrDefault("width", 9);
        var height = gameArgs.GetIntOrDefault("height", 6);

        this.hitForce = 15f;
        this.specialMassFactor = 2.5f;
        // Wall spacing is fixed at 1.6, so the cubeOffset argument does not affect walls.
        this.globalOffset = new Vector3(2.5f * (int)this.cameraMode, 0, 0);

        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                // Drops one top-row cube: with height 6 the top row y=5 is unshifted and loses its
                // x=0 cube; with height 5 the top row y=4 is shifted by 0.8 and loses its last
                // cube.
                if (!(((height % 2 == 0 && x == 0) || (height % 2 == 1 && x == width - 1)) && y == height - 1))
                {
                    bool isSpecial = y >= height - 1;
                    var offset = y % 2 == 0 ? 0.8f : 0;
                    // Centers each row: for width 9, even rows run from 0.8 - 7.2 = -6.4 to 6.4
                    // and odd rows from -7.2 to 5.6.
                    offset -= width / 2f * 1.6f;
                    this.instantiateCube(new Vector3(x * 1.6f + offset, Cubes.heightOffset + y, 0), isSpecial);
                }
            }
        }
    }

    private void buildShapePyramid(StartGameMessageArgs gameArgs)
    {
        var size = gameArgs.GetIntOrDefault("width", 6);
        var height = gameArgs.GetIntOrDefault("height", size);
        var targetMode = gameArgs.GetStringOrDefault("targetMode", "top3");

        this.hitForce = 30f;
        this.specialMassFactor = 1f;

        for (var y = 0; y < height; y++)
        {
            // The offset is negative, so subtracting it shifts each layer by half a spacing in x
            // and z, over the gaps of the wider layer below.
            var offset = -y * this.cubeOffset / 2f;
            // Each layer is one cube narrower; if height exceeds size, the upper layers, including
            // special ones, get no cubes.
            var layerSize = (size - y);
            for (var x = 0; x < layerSize; x++)
            {
                for (var z = 0; z < layerSize; z++)
                {
                    bool isSpecial = y >= height - 3;
                    this.instantiateCube(new Vector3(x * this.cubeOffset - offset, y + Cubes.heightOffset, z * this.cubeOffset - offset), isSpecial);
                }
            }
        }
    }

    private void buildShapeTriangle(StartGameMessageArgs gameArgs)
    {
        var size = gameArgs.GetIntOrDefault("width", 6);
        var height = gameArgs.GetIntOrDefault("height", size);

        this.hitForce = 15f;
        this.specialMassFactor = 1.75f;
        this.globalOffset = new Vector3(1.5f * (int)this.cameraMode, 0, 0);
        // Always scale 2, overriding the scaleFactor argument.
        this.scaleFactor = 2f;

        for (var y = 0; y < height; y++)
        {
            var offset = -y * this.cubeOffset / 2f;
            var layerSize = (size - y);
            for (var x = 0; x < layerSize; x++)
            {
                bool isSpecial = y >= height - 3;
                this.instantiateCube(new Vector3(x * this.cubeOffset - offset, y + Cubes.heightOffset, 0), isSpecial);
            }
        }
    }

    private void buildShapeCube(StartGameMessageArgs gameArgs)
    {
        var sizeX = gameArgs.GetIntOrDefault("width", 5);
        var sizeY = gameArgs.GetIntOrDefault("height", 5);
        var sizeZ = gameArgs.GetIntOrDefault("depth", 5);
        var targetMode = gameArgs.GetStringOrDefault("targetMode", "top3");

        this.hitForce = 45f;
        this.specialMassFactor = 1f;
        // Spacing is 1 before scaling, overriding the cubeOffset argument.
        this.cubeOffset = 1f;

        for (var y = 0; y < sizeY; y++)
        {
            for (var x = 0; x < sizeX; x++)
            {
                for (var z = 0; z < sizeZ; z++)
                {
                    // Outside "top3" mode no cube is special, so checkSuccess finishes the game at
                    // its first poll after all cubes arrive.
                    bool isSpecial = targetMode == "top3" && y >= (sizeY - 3);
                    this.instantiateCube(new Vector3(x * this.cubeOffset, y + Cubes.heightOffset, z * this.cubeOffset), isSpecial);
                }
            }
        }
    }

    private GameObject instantiateCube(Vector3 targetPosition, bool isSpecial)
    {
        // Counted at spawn, and every builder spawns all its cubes before any tween can finish, so
        // arrivals cannot match the total early.
        this.numCubes++;

        var randomAngle = UnityEngine.Random.value * Math.PI * 2;
        // Spawn point on a circle of radius 20 around the container origin, 5 units up.
        var spawnPosition = new Vector3((float)Math.Sin(randomAngle) * 20, 5, (float)Math.Cos(randomAngle) * 20);

        Sequence animation = DOTween.Sequence();
        var cube = Instantiate(this.CubePrefab, this.cubesContainer.transform);
        // Scaled first and then offset, so globalOffset is not scaled.
        targetPosition *= this.scaleFactor;
        targetPosition += this.globalOffset;
        // Flight takes 20% to 90% of the countdown; with a 10-second countdown, 2 to 9 seconds.
        var time = GlobalSettings.Instance.CountdownDuration * 0.2f + UnityEngine.Random.value * (GlobalSettings.Instance.CountdownDuration * 0.7f);
        animation.Append(cube.transform.DOMove(targetPosition, time));

        cube.transform.localPosition = spawnPosition;
        cube.transform.localScale *= scaleFactor;
        // Collider and gravity stay off in flight so passing cubes neither collide nor fall.
        cube.GetComponent<Collider>().enabled = false;
        cube.GetComponent<Rigidbody>().useGravity = false;
        animation.OnComplete(() => this.cubeMoveDone(cube, isSpecial));

        return cube;
    }

    void cubeMoveDone(GameObject cube, bool isSpecial)
    {
        cube.GetComponent<Renderer>().material = this.BaseMaterials[this.random.Next(this.BaseMaterials.Count)];
        if (isSpecial)
        {
            this.makeSpecial(cube);
        }
        // Physics turns on for all cubes together once the last one lands, so cubes still in
        // flight cannot disturb the structure.
        if (++this.cubesInitialized == this.numCubes)
        {
            var rigidbodies = this.cubesContainer.GetComponentsInChildren<Rigidbody>();
            for (var x = 0; x < rigidbodies.Length; x++)
            {
                rigidbodies[x].useGravity = true;
            }
            var colliders = this.cubesContainer.GetComponentsInChildren<Collider>();
            for (var x = 0; x < colliders.Length; x++)
            {
                colliders[x].enabled = true;
            }
        }
    }

    void makeSpecial(GameObject cube)
    {
        cube.GetComponent<Renderer>().material = this.MaterialAlt;
        // The wall makes special cubes 2.5 times heavier; pyramid and block leave mass unchanged.
        cube.GetComponent<Rigidbody>().mass *= this.specialMassFactor;
        this.checkCubes.Add(cube);
    }

    public void FixedUpdate()
    {
        var remove = new List<GameObject>();

        foreach (var cube in this.checkCubes)
        {
            // A special cube counts as down once its collider top is at or below 2.2 times
            // scaleFactor, 3.3 at the default 1.5.
            if (cube.GetComponent<Collider>().bounds.max.y <= 2.2f * this.scaleFactor)
            {
                remove.Add(cube);
                cube.transform.DOScale(new Vector3(0, 0, 0), 0.5f);
                cube.transform.DOMoveY(0, 0.5f);
                // Frozen and without collider while it shrinks; destroying after one second
                // outlasts the half-second tweens.
                cube.GetComponent<Rigidbody>().isKinematic = true;
                cube.GetComponent<Collider>().enabled = false;
                Destroy(cube, 1);

                var effect = Instantiate<GameObject>(this.cubeDestroyEffect, this.cubesContainer.transform);
                effect.transform.localPosition = new Vector3(cube.transform.localPosition.x, 0.1f, cube.transform.localPosition.z);
                Destroy(effect, 2f);
            }
        }

        // Removed after the loop because changing a List during foreach throws.
        foreach (var cube in remove)
        {
            this.checkCubes.Remove(cube);
        }
    }

    IEnumerator checkSuccess()
    {
        var allDown = false;
        var lastShotWait = 0;
        while (!allDown)
        {
            yield return new WaitForSeconds(0.5f);
            if (this.cubesInitialized >= this.numCubes)
            {
                allDown = this.checkCubes.Count == 0;
                if (this.activePlayer.shotsTaken >= this.numArrows)
                {
                    // After shots reach numArrows the counter is set to 6 and lowered each poll;
                    // it hits 1 on the fifth such poll, about two seconds after the first, ending
                    // the loop.
                    if (lastShotWait == 0) lastShotWait = 6;
                    if (--lastShotWait == 1) break;
                }
            }
        }
        Debug.Log("Game done: " + this.activePlayer.score);
        this.FinishGame();
    }

    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        base.OnArrowImpact(hitPositionScreen);
        if (this.FindObjectAtImpact(hitPositionScreen, out HittableObject hitObject, out RaycastHit raycastHit))
        {
            hitObject.ApplyForceOnHit(raycastHit.point, this.hitForce);
        }
        // Every impact costs 10 points, hit or not; a hit object is pushed with the shape's
        // hitForce.
        this.AddScore(-10, "10");
    }
}
