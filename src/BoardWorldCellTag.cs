/*
 * Stores one board data index on a GameObject as a public field.
 */
using UnityEngine;

public class BoardWorldCellTag : MonoBehaviour
{
    public int dataIndex; // 0~11 (board index)
}
