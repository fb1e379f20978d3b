/*
 * On start, outlines a triangle between the three sphere transforms by placing a cylinder prefab
 * along each edge.
 */
using UnityEngine;

public class ViewTriangle : MonoBehaviour
{
    public Transform topLeftSphere;
    public Transform bottomRightSphere;
    public Transform targetPosSphere;

    public GameObject cylinderPrefab;

    void Start()
    {
        CreateCylinderBetween(topLeftSphere.position, bottomRightSphere.position);
        CreateCylinderBetween(bottomRightSphere.position, targetPosSphere.position);
        CreateCylinderBetween(targetPosSphere.position, topLeftSphere.position);
    }

    void Update()
    {

    }

    void CreateCylinderBetween(Vector3 start, Vector3 end)
    {
        var midpoint = (start + end) / 2;
        Vector3 direction = end - start;
        float distance = direction.magnitude;

        GameObject cylinder = Instantiate(cylinderPrefab, midpoint, Quaternion.identity);

        // For a prefab two units tall along local Y, like Unity's built-in cylinder, a Y scale of
        // half the distance makes it span the edge.
        cylinder.transform.localScale = new Vector3(0.1f, distance / 2, 0.1f);

        cylinder.transform.rotation = Quaternion.LookRotation(direction);

        // LookRotation aims local Z along the edge; tilting 90° about X then turns local Y onto
        // it.
        cylinder.transform.Rotate(90, 0, 0);
    }
}
