/*
 * Replaces a player's stock look with a loaded custom model: it shows the model on remote players
 * and, for the local player, in a third-person view toggled with a key. Attach adds or rebinds the
 * component. Each LateUpdate then builds the model once assets are ready, reads the plugin
 * settings, decides visibility, hides or restores the original renderers, places the model, moves
 * the flashlight onto a model bone and picks an animation from measured movement. The original
 * renderer states, the mesh parent's active flag and the flashlight's anchors are recorded before
 * they are changed, so OnDisable, OnDestroy and missing settings can put them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Alranix.REPO.UwUNaruto;

internal sealed class UwUNarutoAvatar : MonoBehaviour
{
    /// <summary>
    /// Set by Bind, or by Awake as a fallback; LateUpdate fetches it again whenever it is null.
    /// </summary>
    private PlayerAvatarVisuals _visuals = null!;
    private PlayerAvatar? _avatar;
    private GameObject? _model;
    private GameObject? _meshParent;
    private Animator? _animator;
    private Animation? _animation;
    private Renderer[]? _modelRenderers;
    /// <summary>
    /// Maps each original renderer to its enabled state when first captured, so un-hiding leaves
    /// off any renderer that was already off.
    /// </summary>
    private readonly Dictionary<Renderer, bool> _originalRenderers = new();
    /// <summary>
    /// Names of the Animator controller's clips. When the set is empty, HasClip accepts every name.
    /// </summary>
    private readonly HashSet<string> _clips = new();
    private FlashlightController? _flashlight;
    private Transform? _flashlightFollowPoint;
    /// <summary>
    /// These three anchors are meaningful only while _capturedFlashlight is true; RestoreFlashlight
    /// clears them together.
    /// </summary>
    private Transform? _originalFlashlightLocal;
    private Transform? _originalFlashlightClient;
    private Transform? _originalFlashlightParent;
    /// <summary>
    /// Paired with _trackedPosition so the first tracked frame only records a position and computes
    /// no speed from a default origin.
    /// </summary>
    private Vector3 _lastPosition;
    private string _state = string.Empty;
    private float _moveSpeed;
    private float _movingTimer;
    private float _sprintingTimer;
    /// <summary>
    /// Zoom distance survives toggling third person off and on; the scroll wheel keeps it between
    /// 1.25 and 4.25.
    /// </summary>
    private float _thirdPersonDistance = ThirdPersonDefaultDistance;
    private GameObject? _thirdPersonMarker;
    private bool _capturedRenderers;
    private bool _capturedMeshParent;
    private bool _meshParentWasActive;
    private bool _capturedFlashlight;
    private bool _trackedPosition;
    private bool _thirdPersonActive;
    private Light[]? _fillLights;
    private bool _fillBuilt;
    private bool _unlitApplied;
    private bool _skinFixApplied;
    /// <summary>
    /// Static caches shared by all instances. Each lookup flag is set before its lookup, so a
    /// lookup that fails is never retried.
    /// </summary>
    private static Shader? _unlitShader;
    private static bool _unlitShaderLookup;
    private static Texture2D? _skinFixTexture;
    private static bool _skinFixLookup;

    /// <summary>
    /// Ignores visuals whose object is not in a valid scene. It reuses an existing component, so
    /// repeated calls for the same player never stack components.
    /// </summary>
    internal static void Attach(PlayerAvatarVisuals visuals)
    {
        if (visuals == null || visuals.gameObject == null || !visuals.gameObject.scene.IsValid())
            return;
        UwUNarutoAvatar? existing = visuals.GetComponent<UwUNarutoAvatar>();
        if (existing != null)
        {
            existing.Bind(visuals);
            return;
        }
        UwUNarutoAvatar avatar = visuals.gameObject.AddComponent<UwUNarutoAvatar>();
        avatar.Bind(visuals);
    }

    /// <summary>
    /// AddComponent runs Awake before Attach calls Bind, so this value is only a fallback that Bind
    /// overwrites.
    /// </summary>
    private void Awake()
    {
        if (_visuals == null)
            _visuals = GetComponent<PlayerAvatarVisuals>();
    }

    internal void Bind(PlayerAvatarVisuals visuals)
    {
        if (visuals == null)
            return;
        _visuals = visuals;
        _avatar = UwUNarutoAccess.GetAvatar(_visuals);
        EnsureModel();
    }

    /// <summary>
    /// Unity runs LateUpdate after every Update of the frame, so these renderer, flashlight and
    /// camera changes are applied after that frame's Update calls.
    /// </summary>
    private void LateUpdate()
    {
        if (_visuals == null)
            _visuals = GetComponent<PlayerAvatarVisuals>();
        if (_visuals == null)
            return;
        if (_avatar == null)
            _avatar = UwUNarutoAccess.GetAvatar(_visuals);
        // Assets may become ready after the player spawns, so model creation is retried every
        // frame until it succeeds.
        EnsureModel();
        if (_model == null)
            return;

        UwUNarutoSettings? settings = UwUNarutoPlugin.Settings;
        if (settings == null)
        {
            _model.SetActive(false);
            SetOriginalHidden(false);
            SetThirdPersonActive(false);
            RestoreFlashlight();
            return;
        }
        TrackMovement();
        bool local = _avatar != null && UwUNarutoAccess.IsLocal(_avatar);
        HandleThirdPerson(local, settings);
        // The local player sees the model only in third person, or while ShowLocalPlayer is on and
        // the game's show-self timer is above zero. For example, with third person off and the
        // timer at 0, the local model stays hidden.
        bool visible = local && (_thirdPersonActive ||
            (settings.ShowLocalPlayer.Value && UwUNarutoAccess.GetShowSelfOverrideTimer(_visuals) > 0f));
        bool shouldRender = !local && settings.ShowRemotePlayers.Value;
        bool enabled = settings.Enabled.Value && (visible || shouldRender);
        _model.SetActive(enabled);
        SetOriginalHidden(enabled && settings.HideOriginalPlayer.Value);
        if (!enabled)
        {
            RestoreFlashlight();
            return;
        }

        // The order matters. RedirectFlashlight needs the model placed to build its follow point,
        // and HideRemoteFlashlight works on the _flashlight that RedirectFlashlight records.
        ApplyTransform(settings);
        RedirectFlashlight(local);
        HideRemoteFlashlight(local);
        UpdateAnimation(settings);
    }

    /// <summary>
    /// Keeps the model but reverts every change to the player and camera. OnDestroy does the same
    /// and also destroys the model.
    /// </summary>
    private void OnDisable()
    {
        SetOriginalHidden(false);
        SetThirdPersonActive(false);
        RestoreFlashlight();
    }

    private void OnDestroy()
    {
        SetOriginalHidden(false);
        SetThirdPersonActive(false);
        RestoreFlashlight();
        if (_model != null)
            Destroy(_model);
    }

    /// <summary>
    /// The model is reparented with worldPositionStays false, so the offsets in ApplyTransform are
    /// local to the avatar. It starts inactive until LateUpdate decides visibility.
    /// </summary>
    private void EnsureModel()
    {
        if (_model != null || !UwUNarutoAssets.Ready)
            return;
        _model = UwUNarutoAssets.Create(transform);
        if (_model == null)
            return;
        _model.name = "Alranix Reina Kuroda";
        _model.transform.SetParent(transform, false);
        _model.SetActive(false);
        _modelRenderers = _model.GetComponentsInChildren<Renderer>(true);
        _animator = _model.GetComponentInChildren<Animator>(true);
        _animation = _model.GetComponentInChildren<Animation>(true);
        // Clips are set to loop and their names recorded for HasClip. Root motion is turned off so
        // animation cannot drift the model away from the offsets, and AlwaysAnimate keeps it
        // posing when off screen.
        if (_animator != null && _animator.runtimeAnimatorController != null)
        {
            AnimationClip[] clips = _animator.runtimeAnimatorController.animationClips;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null)
                {
                    clips[i].wrapMode = WrapMode.Loop;
                    _clips.Add(clips[i].name);
                }
            }
            _animator.applyRootMotion = false;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    /// <summary>
    /// Loads a PNG from the plugin folder once per process and puts it on every material with
    /// "Body" in its name (case-insensitive) that has _MainTex. If the file is missing or fails to
    /// decode, _skinFixApplied stays false and the method returns at the null check on every later
    /// call.
    /// </summary>
    private void ApplySkinFix()
    {
        if (_skinFixApplied || _modelRenderers == null)
            return;
        if (!_skinFixLookup)
        {
            _skinFixLookup = true;
            string path = Path.Combine(UwUNarutoPlugin.PluginDirectory, "reina_skin_fix.png");
            if (File.Exists(path))
            {
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, true);
                if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                {
                    texture.name = "Alranix Reina Kuroda Skin";
                    texture.wrapMode = TextureWrapMode.Clamp;
                    _skinFixTexture = texture;
                }
            }
        }
        if (_skinFixTexture == null)
            return;
        _skinFixApplied = true;
        for (int rendererIndex = 0; rendererIndex < _modelRenderers.Length; rendererIndex++)
        {
            Renderer renderer = _modelRenderers[rendererIndex];
            if (renderer == null)
                continue;
            // Reading Renderer.materials gives this renderer its own material instances, so the
            // texture change does not reach shared materials.
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                    continue;
                if (material.name.IndexOf("Body", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (!material.HasProperty("_MainTex"))
                    continue;
                material.SetTexture("_MainTex", _skinFixTexture);
            }
        }
    }

    /// <summary>
    /// Tries three built-in shaders in order and uses the first one found. Once set, _unlitApplied
    /// stays true, so the swap is not repeated or reversed by this component.
    /// </summary>
    private void ApplyUnlitShader()
    {
        if (_unlitApplied || _modelRenderers == null)
            return;
        if (!_unlitShaderLookup)
        {
            _unlitShaderLookup = true;
            _unlitShader = Shader.Find("Unlit/Texture");
            if (_unlitShader == null)
                _unlitShader = Shader.Find("Unlit/Transparent Cutout");
            if (_unlitShader == null)
                _unlitShader = Shader.Find("Sprites/Default");
        }
        if (_unlitShader == null)
            return;
        _unlitApplied = true;
        for (int rendererIndex = 0; rendererIndex < _modelRenderers.Length; rendererIndex++)
        {
            Renderer renderer = _modelRenderers[rendererIndex];
            if (renderer == null)
                continue;
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                    continue;
                // Texture and color are read before the shader swap and written back afterwards,
                // wherever the new shader still has those properties.
                Texture? tex = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                Color col = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                material.shader = _unlitShader;
                if (tex != null && material.HasProperty("_MainTex"))
                    material.SetTexture("_MainTex", tex);
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", col);
            }
        }
    }

    /// <summary>
    /// Builds the lights on first use, then copies intensity and range from settings every frame,
    /// so changes to the config take effect live.
    /// </summary>
    private void UpdateFillLights(UwUNarutoSettings settings)
    {
        if (settings == null || !settings.BrightenModel.Value)
        {
            SetFillLightsEnabled(false);
            return;
        }
        if (!_fillBuilt)
            BuildFillLights();
        if (_fillLights == null)
            return;
        float intensity = settings.BrightenIntensity.Value;
        float range = settings.BrightenRange.Value;
        for (int i = 0; i < _fillLights.Length; i++)
        {
            Light light = _fillLights[i];
            if (light == null)
                continue;
            light.enabled = true;
            light.intensity = intensity;
            light.range = range;
        }
    }

    private void SetFillLightsEnabled(bool enabled)
    {
        if (_fillLights == null)
            return;
        for (int i = 0; i < _fillLights.Length; i++)
        {
            if (_fillLights[i] != null)
                _fillLights[i].enabled = enabled;
        }
    }

    /// <summary>
    /// _fillBuilt is set first, so a model without renderers is not scanned again each frame.
    /// </summary>
    private void BuildFillLights()
    {
        _fillBuilt = true;
        if (_model == null || _modelRenderers == null)
            return;

        // Bounds starts from the first renderer rather than from default, so the world origin is
        // not folded into the union.
        Bounds bounds = default;
        bool any = false;
        for (int i = 0; i < _modelRenderers.Length; i++)
        {
            Renderer? renderer = _modelRenderers[i];
            if (renderer == null)
                continue;
            if (!any)
            {
                bounds = renderer.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        if (!any)
            return;
        // Raises the global per-pixel light limit to at least 8 so the four ForcePixel lights are
        // not dropped; the change is never reverted.
        QualitySettings.pixelLightCount = Mathf.Max(QualitySettings.pixelLightCount, 8);

        Vector3 center = bounds.center;
        // Horizontal reach plus a margin. For example, extents x 0.30 and z 0.20 give a radius of
        // 0.65, placing lights 0.65 ahead, behind, left and right of the center.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.35f;
        GameObject container = new("Alranix Reina Kuroda Light");
        // Parented keeping world position and then moved to the bounds center, so the rig follows
        // the model from then on.
        container.transform.SetParent(_model.transform, true);
        container.transform.position = center;
        container.transform.rotation = _model.transform.rotation;
        Vector3[] offsets = new[]
        {
            new Vector3(0f, 0f, radius),
            new Vector3(0f, 0f, -radius),
            new Vector3(radius, 0f, 0f),
            new Vector3(-radius, 0f, 0f),
        };
        _fillLights = new Light[offsets.Length];
        for (int i = 0; i < offsets.Length; i++)
        {
            GameObject lightObject = new("Alranix Reina Kuroda Light " + i);
            lightObject.transform.SetParent(container.transform, false);
            lightObject.transform.localPosition = offsets[i];
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.98f, 0.95f);
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.bounceIntensity = 0f;
            light.cullingMask = -1;
            _fillLights[i] = light;
        }
    }

    /// <summary>
    /// Position offsets are local to the avatar and the rotation is yaw only. Renderers are forced
    /// on each frame with shadows off.
    /// </summary>
    private void ApplyTransform(UwUNarutoSettings settings)
    {
        Transform modelTransform = _model!.transform;
        modelTransform.localPosition = new Vector3(settings.SideOffset.Value, settings.HeightOffset.Value, settings.ForwardOffset.Value);
        modelTransform.localRotation = Quaternion.Euler(0f, settings.YawOffset.Value, 0f);
        modelTransform.localScale = Vector3.one * settings.ModelScale.Value;
        if (_modelRenderers == null)
            return;
        if (settings.FixSkinTexture.Value)
            ApplySkinFix();
        if (settings.UnlitModel.Value)
        {
            ApplyUnlitShader();
            SetFillLightsEnabled(false);
        }
        else
        {
            UpdateFillLights(settings);
        }
        foreach (Renderer? renderer in _modelRenderers)
        {
            if (renderer == null)
                continue;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = true;
            if (renderer is SkinnedMeshRenderer skinned)
                skinned.updateWhenOffscreen = true;
        }
    }

    /// <summary>
    /// When unhidden, each object returns to its captured state instead of being forced on. The
    /// capture calls run first so that state is recorded before anything is changed.
    /// </summary>
    private void SetOriginalHidden(bool hidden)
    {
        CaptureOriginalRenderers();
        CaptureMeshParent();
        if (_meshParent != null && _capturedMeshParent)
            _meshParent.SetActive(!hidden && _meshParentWasActive);
        foreach (KeyValuePair<Renderer, bool> entry in _originalRenderers)
        {
            Renderer renderer = entry.Key;
            if (renderer == null)
                continue;
            renderer.enabled = !hidden && entry.Value;
        }
    }

    /// <summary>
    /// Recaptures only when the game returns a different mesh parent object, so the active state
    /// saved before hiding is not overwritten by the hidden state.
    /// </summary>
    private void CaptureMeshParent()
    {
        if (_visuals == null)
            return;
        GameObject? mesh = UwUNarutoAccess.GetMeshParent(_visuals);
        if (mesh == null)
            return;
        if (_meshParent == mesh && _capturedMeshParent)
            return;
        _meshParent = mesh;
        _meshParentWasActive = mesh.activeSelf;
        _capturedMeshParent = true;
    }

    /// <summary>
    /// Runs once. If there is no mesh parent it scans the whole avatar object, and the model's own
    /// renderers under it are skipped through the IsChildOf check.
    /// </summary>
    private void CaptureOriginalRenderers()
    {
        if (_capturedRenderers || _visuals == null)
            return;
        GameObject? mesh = UwUNarutoAccess.GetMeshParent(_visuals);
        if (mesh == null)
            mesh = _visuals.gameObject;
        Renderer[] renderers = mesh.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer? renderer = renderers[i];
            if (renderer == null)
                continue;
            if (_model != null && renderer.transform.IsChildOf(_model.transform))
                continue;
            if (!_originalRenderers.ContainsKey(renderer))
                _originalRenderers.Add(renderer, renderer.enabled);
        }
        _capturedRenderers = true;
    }

    /// <summary>
    /// When the flashlight instance changes, the previous one is restored before the new one's
    /// anchors are recorded. Remote players only get the client anchor moved. The local player also
    /// gets the local anchor moved and the flashlight reparented, and the follow point is turned to
    /// match the main camera.
    /// </summary>
    private void RedirectFlashlight(bool local)
    {
        if (_avatar == null)
            return;
        FlashlightController? flashlight = UwUNarutoAccess.GetFlashlight(_avatar);
        if (flashlight == null)
            return;
        EnsureFlashlightFollowPoint();
        if (_flashlightFollowPoint == null)
            return;
        if (_flashlight != flashlight)
        {
            RestoreFlashlight();
            _flashlight = flashlight;
            _originalFlashlightLocal = UwUNarutoAccess.GetFlashlightLocal(flashlight);
            _originalFlashlightClient = UwUNarutoAccess.GetFlashlightClient(flashlight);
            _originalFlashlightParent = flashlight.transform.parent;
            _capturedFlashlight = true;
        }
        UwUNarutoAccess.SetFlashlightClient(flashlight, _flashlightFollowPoint);
        if (local)
        {
            UwUNarutoAccess.SetFlashlightLocal(flashlight, _flashlightFollowPoint);
            flashlight.transform.SetParent(_flashlightFollowPoint, false);
            flashlight.transform.localPosition = Vector3.zero;
            flashlight.transform.localRotation = Quaternion.identity;
            Camera? cam = Camera.main;
            if (cam != null)
                _flashlightFollowPoint.rotation = cam.transform.rotation;
        }
    }

    /// <summary>
    /// Puts back only the anchors that still point at the follow point, so anything changed
    /// elsewhere in the meantime is left alone.
    /// </summary>
    private void RestoreFlashlight()
    {
        if (_flashlight == null || !_capturedFlashlight)
            return;
        if (UwUNarutoAccess.GetFlashlightClient(_flashlight) == _flashlightFollowPoint)
            UwUNarutoAccess.SetFlashlightClient(_flashlight, _originalFlashlightClient);
        if (UwUNarutoAccess.GetFlashlightLocal(_flashlight) == _flashlightFollowPoint)
            UwUNarutoAccess.SetFlashlightLocal(_flashlight, _originalFlashlightLocal);
        if (_flashlight.transform.parent == _flashlightFollowPoint)
            _flashlight.transform.SetParent(_originalFlashlightParent, false);
        _flashlight = null;
        _originalFlashlightLocal = null;
        _originalFlashlightClient = null;
        _originalFlashlightParent = null;
        _capturedFlashlight = false;
    }

    /// <summary>
    /// Remote players only; both flashlight mesh renderers are turned off every frame, and nothing
    /// here turns them back on.
    /// </summary>
    private void HideRemoteFlashlight(bool local)
    {
        if (local || _flashlight == null)
            return;
        MeshRenderer? mesh = UwUNarutoAccess.GetFlashlightMesh(_flashlight);
        if (mesh != null)
            mesh.enabled = false;
        MeshRenderer? meshShadows = UwUNarutoAccess.GetFlashlightMeshShadows(_flashlight);
        if (meshShadows != null)
            meshShadows.enabled = false;
    }

    /// <summary>
    /// Prefers a right-hand bone, then the head, then the model root. The point is created once and
    /// offset slightly from the chosen bone.
    /// </summary>
    private void EnsureFlashlightFollowPoint()
    {
        if (_flashlightFollowPoint != null || _model == null)
            return;
        Transform? hand = FindModelBone("Bip01_Hand.R_Temari_Skeleton", "RightHand", "Hand.R", "R_Hand");
        if (hand == null)
            hand = FindModelBone("Bip01_Head_Temari_Skeleton", "Head");
        if (hand == null)
            hand = _model.transform;
        GameObject point = new("Alranix Reina Kuroda Flashlight Follow");
        point.transform.SetParent(hand, false);
        point.transform.localPosition = new Vector3(0.02f, 0.02f, 0.08f);
        point.transform.localRotation = Quaternion.identity;
        point.transform.localScale = Vector3.one;
        _flashlightFollowPoint = point.transform;
    }

    /// <summary>
    /// Two passes. The first looks for an exact name match, trying the names in the order given;
    /// the second falls back to substring matches in the same order. So an exact "Head" wins over
    /// an earlier "HeadTop".
    /// </summary>
    private Transform? FindModelBone(params string[] names)
    {
        if (_model == null || names == null)
            return null;
        Transform[] transforms = _model.GetComponentsInChildren<Transform>(true);
        for (int n = 0; n < names.Length; n++)
        {
            string? name = names[n];
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform? t = transforms[i];
                if (t != null && t.name == name)
                    return t;
            }
        }
        for (int n = 0; n < names.Length; n++)
        {
            string? name = names[n];
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform? t = transforms[i];
                if (t != null && t.name.Contains(name))
                    return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Horizontal speed only, so jumping or falling does not count as moving. For example, 0.05
    /// units in a 0.016 s frame gives about 3.1. The minimum frame time avoids division by zero.
    /// </summary>
    private void TrackMovement()
    {
        Vector3 position = transform.position;
        if (_trackedPosition)
        {
            Vector3 delta = position - _lastPosition;
            delta.y = 0f;
            _moveSpeed = delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
        }
        _lastPosition = position;
        _trackedPosition = true;
    }

    /// <summary>
    /// The Animator is preferred. A crossfade starts only when the clip changes, while speed is set
    /// every frame. The legacy Animation component is used when the Animator lacks the clip.
    /// </summary>
    private void UpdateAnimation(UwUNarutoSettings settings)
    {
        string clip = ChooseAnimation();
        float speed = GetAnimationSpeed(clip, settings);
        if (_animator != null && _animator.runtimeAnimatorController != null && HasClip(clip))
        {
            if (_state != clip)
            {
                _animator.CrossFadeInFixedTime(clip, 0.12f);
                _state = clip;
            }
            _animator.speed = speed;
            return;
        }
        if (_animation != null && _animation.GetClip(clip) != null)
        {
            if (_state != clip)
            {
                _animation.CrossFade(clip, 0.12f);
                _state = clip;
            }
            _animation[clip].speed = speed;
        }
    }

    /// <summary>
    /// Both walk clips are sped up by 1.72, so AnimationSpeed 1 plays them at 1.72 and Run_Forward
    /// at 1.
    /// </summary>
    private float GetAnimationSpeed(string clip, UwUNarutoSettings? settings)
    {
        float baseSpeed = settings != null ? settings.AnimationSpeed.Value : 1f;
        if (clip == "Walk_Forward")
            baseSpeed *= WalkAnimationMultiplier;
        if (clip == "Walk_Forward_Sexy")
            baseSpeed *= WalkAnimationMultiplier;
        return baseSpeed;
    }

    private const float WalkAnimationMultiplier = 1.72f;
    private const float ThirdPersonDefaultDistance = 2.55f;
    private const float ThirdPersonMinDistance = 1.25f;
    private const float ThirdPersonMaxDistance = 4.25f;
    private const float ThirdPersonZoomSpeed = 3f;
    private const float ThirdPersonHeight = 0.45f;

    /// <summary>
    /// The V key toggles the view. Scrolling up shortens the distance: a wheel value of 0.1 moves
    /// 2.55 to 2.25.
    /// </summary>
    private void HandleThirdPerson(bool local, UwUNarutoSettings? settings)
    {
        if (!local || settings == null || !settings.Enabled.Value)
        {
            SetThirdPersonActive(false);
            return;
        }
        if (Input.GetKeyDown(KeyCode.V))
            SetThirdPersonActive(!_thirdPersonActive);
        if (_thirdPersonActive)
        {
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(wheel) > 0.001f)
                _thirdPersonDistance = Mathf.Clamp(_thirdPersonDistance - wheel * ThirdPersonZoomSpeed, ThirdPersonMinDistance, ThirdPersonMaxDistance);
            ApplyThirdPersonCamera();
        }
    }

    /// <summary>
    /// Turning it off clears the camera override and destroys the marker object. Repeated calls
    /// with the same value do nothing.
    /// </summary>
    private void SetThirdPersonActive(bool active)
    {
        if (_thirdPersonActive == active)
            return;
        _thirdPersonActive = active;
        if (active)
            EnsureThirdPersonMarker();
        else
        {
            ClearThirdPersonCamera();
            if (_thirdPersonMarker != null)
            {
                Destroy(_thirdPersonMarker);
                _thirdPersonMarker = null;
            }
        }
    }

    private void EnsureThirdPersonMarker()
    {
        if (_thirdPersonMarker != null)
            return;
        _thirdPersonMarker = new GameObject("AlranixTPC");
        _thirdPersonMarker.hideFlags = HideFlags.HideAndDontSave;
        _thirdPersonMarker.transform.SetParent(transform, false);
    }

    /// <summary>
    /// Aims from the head bone, or from 1.35 above the root when there is no head bone. The camera
    /// is placed _thirdPersonDistance behind along the flattened view direction and 0.45 higher.
    /// </summary>
    private void ApplyThirdPersonCamera()
    {
        CameraPosition? position = UwUNarutoAccess.GetCameraPosition();
        CameraAim? aim = UwUNarutoAccess.GetCameraAim();
        if (position == null || aim == null)
            return;
        Vector3 target = transform.position + Vector3.up * 1.35f;
        Transform? head = FindModelBone("Bip01_Head_Temari_Skeleton", "Head");
        if (head != null)
            target = head.position + Vector3.up * 0.05f;
        Vector3 forward = aim.transform.forward;
        forward.y = 0f;
        // A camera looking almost straight up or down leaves no horizontal direction, so the
        // avatar's facing is used instead.
        if (forward.sqrMagnitude < 0.001f)
            forward = transform.forward;
        forward.Normalize();
        Vector3 desired = target - forward * _thirdPersonDistance + Vector3.up * ThirdPersonHeight;
        UwUNarutoAccess.OverrideCameraPosition(position, desired, 0.15f);
        // Renewing the show-self timer every frame keeps it above zero, which is one of the
        // conditions LateUpdate checks for showing the local model.
        UwUNarutoAccess.ShowSelf(_visuals, 0.2f);
    }

    /// <summary>
    /// Called only when third person turns off, to hand the camera position back.
    /// </summary>
    private void ClearThirdPersonCamera()
    {
        CameraPosition? position = UwUNarutoAccess.GetCameraPosition();
        if (position != null)
            UwUNarutoAccess.OverrideCameraPosition(position, Vector3.zero, 0f);
    }

    /// <summary>
    /// Grace timers stop brief gaps from flickering between idle and walk. After movement stops,
    /// walking continues for 0.18 s, about 11 frames at 60 fps. Tumbling or sliding forces idle and
    /// clears both timers.
    /// </summary>
    private string ChooseAnimation()
    {
        bool moving = _avatar != null && UwUNarutoAccess.IsMoving(_avatar);
        bool sprinting = _avatar != null && UwUNarutoAccess.IsSprinting(_avatar);
        if (_moveSpeed > 0.05f)
            moving = true;
        const float idleGrace = 0.18f;
        const float sprintGrace = 0.12f;
        if (moving)
            _movingTimer = idleGrace;
        else
            _movingTimer = Mathf.Max(0f, _movingTimer - Time.deltaTime);
        if (sprinting)
            _sprintingTimer = sprintGrace;
        else
            _sprintingTimer = Mathf.Max(0f, _sprintingTimer - Time.deltaTime);
        moving = _movingTimer > 0f;
        sprinting = _sprintingTimer > 0f;
        if (_avatar != null)
        {
            if (UwUNarutoAccess.IsTumbling(_avatar) || UwUNarutoAccess.IsSliding(_avatar))
            {
                moving = false;
                sprinting = false;
                _movingTimer = 0f;
                _sprintingTimer = 0f;
            }
        }
        if (moving)
        {
            if (sprinting && HasClip("Run_Forward"))
                return "Run_Forward";
            if (HasClip("Walk_Forward"))
                return "Walk_Forward";
            if (HasClip("Walk_Forward_Sexy"))
                return "Walk_Forward_Sexy";
        }
        // When the preferred clips are missing it falls back from idle to walk, and finally
        // returns an idle name that UpdateAnimation skips if no component has it.
        if (HasClip("Idle_Sexy"))
            return "Idle_Sexy";
        if (HasClip("Walk_Forward"))
            return "Walk_Forward";
        return "Idle_Sexy";
    }

    /// <summary>
    /// With no Animator clips recorded every name passes, so the Animation component's own GetClip
    /// check decides.
    /// </summary>
    private bool HasClip(string? clip)
    {
        if (_clips.Count == 0)
            return true;
        return _clips.Contains(clip);
    }
}
