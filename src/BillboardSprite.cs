using UnityEngine;

/// <summary>
/// 스프라이트(또는 Quad/아이콘)를 항상 카메라를 바라보게 만듭니다.
/// - yawOnly=true: y축 회전만(지면에 '세워진' 빌보드처럼 보임)
/// - yawOnly=false: 3D 전체 회전(피치/롤 포함)
/// </summary>
public class BillboardSprite : MonoBehaviour
{
    /// <summary>
    /// Orientation mode. FixedYaw ignores the camera and the other options.
    /// </summary>
    public enum Mode
    {
        PositionFacing, // 오브젝트 위치 기준(=보드 프리팹처럼 배치된 채로)
        ViewFacing,     // 카메라 시선 기준(=항상 '화면용'으로 마주보기)
        FixedYaw        // 월드 yaw 고정(세워진 유닛 연출용)
    }

    public Mode mode = Mode.ViewFacing;
    public Camera targetCamera;

    [Tooltip("true면 y(높이) 성분을 제거해서 '수평(yaw) 회전만' 합니다.")]
    public bool yawOnly = false;

    [Tooltip("스프라이트가 180도 뒤집혀 보이면 체크")]
    public bool flipFacing = false;

    [Tooltip("yawOnly=false일 때 camera.up을 사용하면 '카메라 평면과 평행' 느낌이 더 강해집니다.")]
    public bool useCameraUpWhenFull = true;

    [Tooltip("mode=FixedYaw일 때 사용")]
    public float fixedYawY = 0f;

    /// <summary>
    /// Runs in LateUpdate so the rotation uses the camera position after the camera has moved this
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        var cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null) return;

        // 기본: "오브젝트 위치에서 카메라 방향"
        Vector3 toFacing = cam.transform.position - transform.position;

        if (mode == Mode.ViewFacing)
        {
            // "카메라 세로축(Z)에 평행" 연출은 카메라 forward 반대쪽을 보게 하는 방식이 보기 제일 좋음
            toFacing = -cam.transform.forward;
        }
        else if (mode == Mode.FixedYaw)
        {
            transform.rotation = Quaternion.Euler(0f, fixedYawY, 0f);
            return;
        }

        if (flipFacing) toFacing = -toFacing;

        if (yawOnly)
        {
            toFacing.y = 0f;
            // Skips when the camera is almost straight above or on top of the object, since
            // LookRotation needs a non-zero direction.
            if (toFacing.sqrMagnitude < 0.0001f) return;

            transform.rotation = Quaternion.LookRotation(toFacing.normalized, Vector3.up);
        }
        else
        {
            Vector3 up = (useCameraUpWhenFull && cam != null) ? cam.transform.up : Vector3.up;
            if (toFacing.sqrMagnitude < 0.0001f) return;

            transform.rotation = Quaternion.LookRotation(toFacing.normalized, up);
        }
    }
}
