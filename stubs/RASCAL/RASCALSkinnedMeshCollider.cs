// Stand-in for the RASCAL asset (colliders generated for skinned meshes): the component itself,
// which the scripts only switch off and remove. The targets here carry plain colliders instead.
using UnityEngine;

public class RASCALSkinnedMeshCollider : MonoBehaviour { }
