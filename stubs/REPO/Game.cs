// Stand-in for the game R.E.P.O.'s own classes that the plugin reads (global namespace, as in the game).
// Field names are the game's: the plugin finds them by reflection. The host sets them.
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isMoving;
    public bool isSprinting;
    public bool isCrouching;
    public bool isCrawling;
    public bool isSliding;
    public bool isTumbling;
    public FlashlightController flashlightController = null!;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar = null!;
    public GameObject meshParent = null!;
    public float showSelfOverrideTimer;

    private void Start()
    {
    }

    private void Update()
    {
        showSelfOverrideTimer = Mathf.Max(0f, showSelfOverrideTimer - Time.deltaTime);
    }

    // Shows the local player's own body for a while (mirrors, spectating, cut-ins).
    public void ShowSelfOverride(float time)
    {
        showSelfOverrideTimer = time;
    }
}

public class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformLocal = null!;
    public Transform FollowTransformClient = null!;
    public MeshRenderer mesh = null!;
    public MeshRenderer meshShadows = null!;
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance = null!;
    private Vector3 _overridePosition;
    private float _overrideTimer;

    // Whether an override holds the camera now (what the screen would show).
    public bool IsOverridden => _overrideTimer > 0f;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (!IsOverridden)
            return;
        transform.position = _overridePosition;
        _overrideTimer -= Time.deltaTime;
    }

    // Holds the camera at the position for the time given; 0 ends the hold.
    public void OverridePosition(Vector3 position, float time)
    {
        _overridePosition = position;
        _overrideTimer = time;
        if (IsOverridden)
            transform.position = position;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance = null!;

    private void Awake()
    {
        Instance = this;
    }
}
