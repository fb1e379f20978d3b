/*
 * Keeps a static list of enabled player structures' transforms, which enemies scan to find their
 * nearest target.
 */
using System.Collections.Generic;
using UnityEngine;

public class Player : Units
{
    private void OnEnable()
    {
        AllPlayerStructures.Add(transform);
    }

    private void OnDisable()
    {
        AllPlayerStructures.Remove(transform);
    }

    public static List<Transform> AllPlayerStructures = new List<Transform>();
}
