// The game's stand-in: GameCamera, the player's camera (on an object with the engine's Camera). Each frame
// (LateUpdate) it sits m_distance behind a point over the local player's right shoulder, looking the way the
// player looks (so the crosshair ray passes the player's body), and
// lets shakes (AddShake) die down; UpdateMouseCapture frees the cursor while a window is open. CamShaker is
// the effect part that shakes it when it comes alive.
using UnityEngine;

[DefaultExecutionOrder(1000)]   // after the player's look has turned this frame
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_minWaterDistance = 0.3f;
    public float m_fov = 65f;
    public float m_shakeIntensity;
    private Camera m_camera;
    private bool m_mouseCapture;
    private static readonly Vector3 s_shoulder = new Vector3(0.6f, 0.4f, 0f);   // right of and above the eyes

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        m_camera.fieldOfView = m_fov;
        gameObject.tag = "MainCamera";
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        if (Player.m_localPlayer == null) return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 0.0001f) look = player.transform.forward;
        rot = Quaternion.LookRotation(look.normalized);
        pos = player.GetEyePoint() + rot * s_shoulder - look.normalized * Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
    }

    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
                    || StoreGui.IsVisible() || Minimap.IsOpen() || ZCursor.IsRequested;
        m_mouseCapture = !free;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d > range) return;
        float s = strength * (1f - d / range);
        if (continous) m_shakeIntensity = Mathf.Max(m_shakeIntensity, s * Time.deltaTime);
        else m_shakeIntensity = Mathf.Max(m_shakeIntensity, s);
    }

}

public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public bool m_continous;

    public void Start()
    {
        if (GameCamera.instance != null) GameCamera.instance.AddShake(transform.position, m_range, m_strength, m_continous);
    }

    public void Update()
    {
        if (m_continous && GameCamera.instance != null) GameCamera.instance.AddShake(transform.position, m_range, m_strength, true);
    }
}
