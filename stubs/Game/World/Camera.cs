// Stand-in for the game's camera and input: GameCamera, ZInput, PlayerController (no real game here).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_height = 2f;
    private Camera m_camera;
    private Camera m_skyCamera;
    private Transform m_listner;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
        gameObject.tag = "MainCamera";
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        var sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.AddComponent<Camera>();
        m_skyCamera.enabled = false;
        var listener = new GameObject("Listener");
        listener.transform.SetParent(transform, false);
        m_listner = listener.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    // Places the camera behind and above the local player, looking the way the player faces.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
        Player player = Player.m_localPlayer;
        if (player == null || m_freeFly) return;
        // The camera keeps a fixed offset behind the player and ignores mouse look, zoom and
        // collision, unlike the game's camera, which the player turns and zooms.
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
        forward.Normalize();
        transform.position = player.transform.position + Vector3.up * m_height - forward * m_distance;
        transform.rotation = Quaternion.LookRotation(player.transform.position + Vector3.up * 1.5f - transform.position);
    }

    /// <summary>
    /// Nothing in this stub sets m_freeFly, so this is always false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    // The listener hears from the player's head, not from the camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        Player player = Player.m_localPlayer;
        if (player != null) m_listner.position = player.transform.position + Vector3.up * 1.5f;
        else m_listner.localPosition = Vector3.zero;
    }
}

public partial class ZInput
{
    private static Vector2 s_mouseDelta;
    private static Vector2 s_leftStick;
    private static Vector2 s_rightStick;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key) || (IsMouse(key) && Input.GetMouseButtonDown(key - KeyCode.Mouse0));
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key) || (IsMouse(key) && Input.GetMouseButton(key - KeyCode.Mouse0));
    }

    public static bool GetButton(string name) => ButtonKey(name) is KeyCode k && k != KeyCode.None && GetKey(k);

    public static bool GetButtonDown(string name) => ButtonKey(name) is KeyCode k && k != KeyCode.None && GetKeyDown(k);

    /// <summary>
    /// Nothing in this stub writes s_mouseDelta, so it stays zero, whereas the game reads the real
    /// mouse movement here.
    /// </summary>
    public static Vector2 GetMouseDelta() => s_mouseDelta;

    public static float GetJoyLeftStickX() => s_leftStick.x;

    public static float GetJoyLeftStickY() => s_leftStick.y;

    public static float GetJoyRightStickX() => s_rightStick.x;

    public static float GetJoyRightStickY() => s_rightStick.y;

    // Host controls: these hold until set again.
    public static void SetJoySticks(Vector2 left, Vector2 right)
    {
        s_leftStick = left;
        s_rightStick = right;
    }

    private static bool IsMouse(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

    /// <summary>
    /// The keyboard map is fixed here, and any other name gives None and so false, whereas in the
    /// game players can rebind the buttons.
    /// </summary>
    private static KeyCode ButtonKey(string name)
    {
        switch (name)
        {
            case "Forward": return KeyCode.W;
            case "Backward": return KeyCode.S;
            case "Left": return KeyCode.A;
            case "Right": return KeyCode.D;
            case "Jump": return KeyCode.Space;
            case "Crouch": return KeyCode.LeftControl;
            case "Run": return KeyCode.LeftShift;
            case "Use": return KeyCode.E;
            case "Attack": return KeyCode.Mouse0;
            case "Block": return KeyCode.Mouse1;
            default: return KeyCode.None;
        }
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static float m_gamepadSens = 1f;
    public static bool m_invertMouse;
    public static bool m_invertCameraY;
}
