/*
 * Inspector-created asset holding a wave's number, inter-wave delay, and enemy prefabs with their
 * counts and spawn intervals.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewWave", menuName = "Tower Defense/Wave")]
public class Wave : ScriptableObject
{
    public int waveNumber;
    public float interWaveDelay;
    public List<EnemySpawnInfo> enemySpawnInfos;
}

[System.Serializable]
public class EnemySpawnInfo
{
    public GameObject enemyType;
    public int count;
    public float spawnInterval;
}
