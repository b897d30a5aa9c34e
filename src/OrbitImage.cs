using UnityEngine;
using DG.Tweening;

/// <summary>
/// One photo of the orbit intro. UIManagerCopy puts it at the orbit centre and sets endPos, its
/// cell of the grid; when it starts, it flies out there.
/// </summary>
public class OrbitImage : MonoBehaviour
{
    public Vector3 endPos;

    void Start()
    {
        transform.DOLocalMove(endPos, 3f);
    }
}
