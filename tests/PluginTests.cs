/*
 * Tests the plugin end to end: each test writes a config file, loads the plugin through Host,
 * builds players and cameras, steps frames with Engine.Frame, and checks the swapped model, the
 * hidden original, the camera, the flashlight, materials and lights. The constructor captures
 * console output so log lines can be matched. Dispose destroys every scene root, writes back the
 * bundle text read at construction, and restores the console, so a test may freely edit or delete
 * the bundle. Call Load before making players whenever plugin behaviour is expected.
 */
using System;
using System.IO;
using System.Linq;
using Alranix.REPO.UwUNaruto;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UwUNaruto.Tests;

// Each test loads the plugin as BepInEx does, makes the game's objects as the example does, runs frames through
// the engine stand-in, and destroys all it made. The plugin keeps static state, so tests run one at a time.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The path is relative, so it resolves under the current directory, the same folder
    /// BaseUnityPlugin builds from Directory.GetCurrentDirectory and the plugin GUID.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", UwUNarutoPlugin.PluginGuid + ".cfg");
    /// <summary>
    /// The bundle file sits in the test output folder; each test instance reads its text into
    /// _bundle so that tests which overwrite or delete it can be undone in Dispose.
    /// </summary>
    private static readonly string BundlePath = Path.Combine(AppContext.BaseDirectory, "uwunaruto");
    private readonly string _bundle = File.ReadAllText(BundlePath);
    /// <summary>
    /// Saved before the constructor redirects output, so Dispose can put the real console back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    public PluginTests()
    {
        // ManualLogSource writes through Console.WriteLine, so from here on the plugin's log lines
        // land in _log, with the level padded to seven characters as in "[Info   :".
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        // Only roots in a valid scene are destroyed, and destroying a root takes its children with
        // it; bundle GameObjects are outside any scene, so they are left to the plugin's own
        // unload.
        foreach (Transform root in Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null && t.gameObject.scene.IsValid()))
            UnityEngine.Object.Destroy(root.gameObject);
        // WriteAllText creates the file if a test deleted it, so the bundle is restored in every
        // case.
        File.WriteAllText(BundlePath, _bundle);
        Console.SetOut(_console);
    }

    /// <summary>
    /// Writes the given lines verbatim as the config file, replacing the last test's file; with no
    /// arguments the file is empty, so every setting takes its default. Returns the plugin
    /// GameObject, which the unload test destroys.
    /// </summary>
    private static GameObject Load(params string[] config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllLines(ConfigPath, config);
        return Host.LoadPlugin();
    }

    /// <summary>
    /// Makes a player at the origin, then runs two frames, after which the tests expect the model
    /// to be attached and placed.
    /// </summary>
    private static PlayerAvatar Join(bool isLocal)
    {
        PlayerAvatar player = Host.MakePlayer(isLocal ? "Local" : "Remote", isLocal, Vector3.zero);
        Frames(2);
        return player;
    }

    /// <summary>
    /// Scroll and key go only to the first frame, so Frames(1, key: KeyCode.V) is a single press;
    /// each frame is 1/60 s, so Frames(60) is one second.
    /// </summary>
    private static void Frames(int count, float scroll = 0f, KeyCode key = KeyCode.None)
    {
        for (int i = 0; i < count; i++)
            Engine.Frame(1f / 60f, i == 0 ? scroll : 0f, i == 0 ? key : KeyCode.None);
    }

    [Fact]
    public void Load_WritesEverySetting_ReadsEditsBack_ClampsRanges()
    {
        // ModelScale 10 reads back as 3 and the file is rewritten with 3, so the range is clamped
        // and the clamped value saved; 16 lines holding " = " show every setting was written
        // though only two were given.
        Load("[Reina Kuroda]", "ModelScale = 10", "ShowLocalPlayer = true");

        Assert.Contains("[Info   :Reina Kuroda] Reina Kuroda v1.0.0 loaded.", _log.ToString());
        Assert.Equal((3f, true), (UwUNarutoPlugin.Settings.ModelScale.Value, UwUNarutoPlugin.Settings.ShowLocalPlayer.Value));
        string[] written = File.ReadAllLines(ConfigPath);
        Assert.Equal(16, written.Count(line => line.Contains(" = ")));
        Assert.Contains("ModelScale = 3", written);
    }

    [Theory]
    [InlineData(null, "Reina Kuroda asset bundle was not found beside the DLL.")]
    [InlineData("UnityFS", "Reina Kuroda asset bundle did not contain a player prefab.")]
    public void Load_WithoutBundleOrPrefab_LogsError_AndSwapsNoModel(string? bundle, string error)
    {
        // null deletes the bundle; "UnityFS" alone is a valid signature with no objects, so the
        // bundle loads but holds no prefab. Either way the remote player must end up with no
        // model.
        if (bundle == null)
            File.Delete(BundlePath);
        else
            File.WriteAllText(BundlePath, bundle);
        Load();
        PlayerAvatar remote = Join(false);

        Assert.Contains("[Error  :Reina Kuroda] " + error, _log.ToString());
        Assert.Null(Host.Model(remote));
    }

    [Fact]
    public void Attach_ByStartPostfixAndScanner_OnceEach_SkippingAssets()
    {
        // Adds a root "Asset Player" with PlayerAvatarVisuals to the bundle; as an asset it is
        // outside any scene, and the plugin must not attach to it. early exists before the plugin
        // loads, while late is made after it.
        File.WriteAllText(BundlePath, _bundle + "Asset Player: PlayerAvatarVisuals\n");
        PlayerAvatar early = Host.MakePlayer("Early", false, Vector3.zero);
        Frames(1);
        Load();
        Frames(1);
        PlayerAvatar late = Host.MakePlayer("Late", false, Vector3.zero);
        Frames(1);

        Assert.NotNull(Host.Model(early));
        Assert.NotNull(Host.Model(late)); // its Start's postfix: the scanner waits 0.75 s between scans
        // Sixty frames is one second, longer than the 0.75 s between scans, so the scanner passes
        // over both players again; each must still hold exactly one UwUNarutoAvatar.
        Frames(60);
        Assert.All(new[] { early, late }, p => Assert.Single(p.gameObject.GetComponentsInChildren<UwUNarutoAvatar>(true)));
        PlayerAvatarVisuals asset = Resources.FindObjectsOfTypeAll<PlayerAvatarVisuals>().Single(v => v.name == "Asset Player");
        Assert.Null(asset.GetComponent<UwUNarutoAvatar>());
    }

    [Fact]
    public void RemotePlayer_ShowsReina_HidesOriginal_AndPutsItBackExactly()
    {
        Load();
        PlayerAvatar remote = Host.MakePlayer("Remote", false, Vector3.zero);
        GameObject mesh = remote.GetComponentInChildren<PlayerAvatarVisuals>(true)!.meshParent;
        // A disabled renderer is added so the restore can be checked: while the model shows, every
        // mesh renderer is off, and afterwards each returns to its own prior state, true then
        // false, not all on.
        mesh.AddComponent<MeshRenderer>().enabled = false;
        Frames(2);

        Assert.True(Host.Model(remote)!.activeSelf);
        Assert.False(mesh.activeSelf);
        Assert.All(mesh.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        // Setting the entry's Value takes effect on the next frame, with no reload.
        UwUNarutoPlugin.Settings.ShowRemotePlayers.Value = false;
        Frames(1);
        Assert.False(Host.Model(remote)!.activeSelf);
        Assert.True(mesh.activeSelf);
        Assert.Equal(new[] { true, false }, mesh.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled));
    }

    [Fact]
    public void LocalPlayer_HiddenInFirstPerson_ShownWhileShowSelfRuns()
    {
        Load("[Reina Kuroda]", "ShowLocalPlayer = true");
        PlayerAvatar local = Join(true);

        Assert.False(Host.Model(local)!.activeSelf);
        // The timer is counted down each frame; one frame in, the model shows, and after 20 more
        // frames, about 0.35 s in all, the timer is zero and the model hides.
        local.GetComponentInChildren<PlayerAvatarVisuals>(true)!.ShowSelfOverride(0.25f);
        Frames(1);
        Assert.True(Host.Model(local)!.activeSelf);
        Frames(20);
        Assert.False(Host.Model(local)!.activeSelf);
    }

    [Fact]
    public void ThirdPerson_VHoldsCameraBehindHead_WheelZoomsWithinBounds_VEnds()
    {
        Load();
        Camera camera = Host.MakeCamera();
        // A yaw of 90 points the camera's forward along +X, so behind the head is along -X, and
        // the expected point is the head bone plus (-distance, 0.5, 0).
        camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        PlayerAvatar local = Join(true);

        // V turns third person on, showing the local model and holding the camera 2.55 behind the
        // head; each scroll goes in one frame, giving 1.25 and then 4.25, and a second V releases
        // the hold and hides the model.
        Frames(1, key: KeyCode.V);
        Assert.True(Host.Model(local)!.activeSelf);
        AssertCameraBehindHead(2.55f);
        Frames(1, scroll: 1f);
        AssertCameraBehindHead(1.25f);
        Frames(1, scroll: -2f);
        AssertCameraBehindHead(4.25f);
        Frames(1, key: KeyCode.V);
        Assert.False(CameraPosition.instance.IsOverridden);
        Assert.False(Host.Model(local)!.activeSelf);

        void AssertCameraBehindHead(float distance)
        {
            Assert.True(CameraPosition.instance.IsOverridden);
            Vector3 head = Host.Model(local)!.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Bip01_Head_Temari_Skeleton").position;
            // Precision 4 compares the camera's distance from the expected point to zero within
            // four decimal places.
            Assert.Equal(0f, (camera.transform.position - (head + new Vector3(-distance, 0.5f, 0f))).magnitude, 4);
        }
    }

    [Fact]
    public void Placement_FollowsOffsetsScaleAndYaw_WithoutShadows()
    {
        // Expected local position is (side, height, forward) = (-0.5, 0.5, 0.25) with scale 2, and
        // a yaw of 90 turns the model's forward to +X; its one renderer casts and receives no
        // shadows and updates offscreen.
        Load("[Reina Kuroda]", "ModelScale = 2", "HeightOffset = 0.5", "ForwardOffset = 0.25", "SideOffset = -0.5", "YawOffset = 90");
        Transform model = Host.Model(Join(false))!.transform;

        Assert.Equal((-0.5f, 0.5f, 0.25f, 2f), (model.localPosition.x, model.localPosition.y, model.localPosition.z, model.localScale.y));
        Assert.Equal(1f, model.forward.x, 4);
        Renderer renderer = Assert.Single(model.gameObject.GetComponentsInChildren<Renderer>(true));
        Assert.Equal((ShadowCastingMode.Off, false, true), (renderer.shadowCastingMode, renderer.receiveShadows, ((SkinnedMeshRenderer)renderer).updateWhenOffscreen));
    }

    [Fact]
    public void Animation_IdleWalkRun_MeasuredSpeedWalks_TumblingForcesIdle()
    {
        // With AnimationSpeed 0.5, run plays at 0.5 and walk at 0.86, so walk speed is not simply
        // the setting.
        Load("[Reina Kuroda]", "AnimationSpeed = 0.5");
        PlayerAvatar remote = Join(false);
        Animator animator = Host.Model(remote)!.GetComponentInChildren<Animator>(true)!;

        Assert.Equal("Idle_Sexy", animator.playingClip);
        remote.isMoving = true;
        Frames(1);
        Assert.Equal(("Walk_Forward", 0.86f), (animator.playingClip, animator.speed));
        remote.isSprinting = true;
        Frames(1);
        Assert.Equal(("Run_Forward", 0.5f), (animator.playingClip, animator.speed));
        // Tumbling forces idle even while the moving and sprinting flags stay set.
        remote.isTumbling = true;
        Frames(1);
        Assert.Equal("Idle_Sexy", animator.playingClip);
        remote.isMoving = remote.isSprinting = remote.isTumbling = false;
        // With every flag cleared, moving the transform 0.05 in one frame still gives walk, so
        // speed is measured from position change; after 30 still frames it is back to idle.
        remote.transform.position = new Vector3(0f, 0f, 0.05f);
        Frames(1);
        Assert.Equal("Walk_Forward", animator.playingClip);
        Frames(30);
        Assert.Equal("Idle_Sexy", animator.playingClip);
    }

    [Fact]
    public void Animation_WithoutAnimator_CrossFadesLegacyAnimation_OfTheFirstPrefab()
    {
        // A single prefab with a legacy Animation and no Animator; it is used though its name
        // differs, and walk plays through the clip's own speed.
        File.WriteAllText(BundlePath, "UnityFS\nOtherPrefab: Animation Idle_Sexy Walk_Forward\n");
        Load();
        PlayerAvatar remote = Join(false);
        remote.isMoving = true;
        Frames(1);

        Animation animation = Host.Model(remote)!.GetComponentInChildren<Animation>(true)!;
        Assert.Equal(("Walk_Forward", 1.72f), (animation.playingClip, animation["Walk_Forward"].speed));
    }

    [Fact]
    public void Flashlight_FollowsRightHand_AimsWithCamera_GameFollowsComeBack()
    {
        Load();
        Camera camera = Host.MakeCamera();
        // A pitch of 10 and yaw of 30 give the camera forward that the local light's point must
        // match in third person.
        camera.transform.rotation = Quaternion.Euler(10f, 30f, 0f);
        PlayerAvatar remote = Host.MakePlayer("Remote", false, Vector3.zero);
        PlayerAvatar local = Host.MakePlayer("Local", true, Vector3.zero);
        FlashlightController remoteLight = remote.flashlightController, localLight = local.flashlightController;
        // The game's own follow transforms are kept so the test can check they come back as the
        // very same objects.
        Transform client = remoteLight.FollowTransformClient, localFollow = localLight.FollowTransformLocal;
        Frames(2);

        // The remote light's client follow now hangs under the right hand bone, and both
        // flashlight meshes are hidden.
        Assert.Equal("Bip01_Hand.R_Temari_Skeleton", remoteLight.FollowTransformClient.parent!.name);
        Assert.False(remoteLight.mesh.enabled || remoteLight.meshShadows.enabled);
        // In third person the local light follows a point under the right hand, that point becomes
        // the light's parent, and it faces along the camera's forward.
        Frames(1, key: KeyCode.V);
        Transform point = localLight.FollowTransformLocal;
        Assert.Equal("Bip01_Hand.R_Temari_Skeleton", point.parent!.name);
        Assert.Same(point, localLight.transform.parent);
        Assert.Equal(0f, (point.forward - camera.transform.forward).magnitude, 4);
        // Turning remote players off and leaving third person must restore both follow transforms
        // and the local light's parent.
        UwUNarutoPlugin.Settings.ShowRemotePlayers.Value = false;
        Frames(1, key: KeyCode.V);
        Assert.Same(client, remoteLight.FollowTransformClient);
        Assert.Same(localFollow, localLight.FollowTransformLocal);
        Assert.Same(local.transform, localLight.transform.parent);
        // Re-enters third person, then destroys the avatar component directly; the light must
        // survive and be back under the player.
        Frames(1, key: KeyCode.V);
        UnityEngine.Object.Destroy(local.GetComponentInChildren<UwUNarutoAvatar>(true)!);
        Assert.True(localLight != null && localLight.transform.parent == local.transform);
    }

    [Fact]
    public void SkinFix_ReplacesOnlyTheBodyTexture()
    {
        Load();
        Material[] materials = Host.Model(Join(false))!.GetComponentInChildren<Renderer>(true)!.materials;

        // The body material's texture is replaced by the plugin's own 4-pixel-wide texture, while
        // the hair material keeps its bundle texture.
        Assert.Equal(("Alranix Reina Kuroda Skin", 4), (materials[0].GetTexture("_MainTex")!.name, materials[0].GetTexture("_MainTex")!.width));
        Assert.Equal("Reina_Hair", materials[1].GetTexture("_MainTex")!.name);
    }

    [Fact]
    public void Unlit_SwitchesShader_KeepsTextureAndColour_FillLightsStayOff()
    {
        // With UnlitModel on, no fill lights are made even though BrightenModel is on; the shader
        // changes but texture and white colour are kept.
        Load("[Rendering]", "UnlitModel = true", "[Lighting]", "BrightenModel = true");
        GameObject model = Host.Model(Join(false))!;
        Material hair = model.GetComponentInChildren<Renderer>(true)!.materials[1];

        Assert.Equal(("Unlit/Texture", "Reina_Hair", Color.white), (hair.shader.name, hair.GetTexture("_MainTex")!.name, hair.GetColor("_Color")));
        Assert.Empty(model.GetComponentsInChildren<Light>(true));
    }

    [Fact]
    public void FillLights_FourAroundTheModel_OffWithBrightenOff()
    {
        // Four point lights each 0.85 from the model at the origin use the given intensity and
        // range, and pixelLightCount is raised to at least 8; turning brightening off disables
        // them next frame rather than removing them.
        Load("[Lighting]", "BrightenModel = true", "BrightenIntensity = 2", "BrightenRange = 4");
        Light[] lights = Host.Model(Join(false))!.GetComponentsInChildren<Light>(true);

        Assert.Equal(4, lights.Length);
        Assert.All(lights, l => Assert.Equal((true, LightType.Point, 2f, 4f), (l.enabled, l.type, l.intensity, l.range)));
        Assert.All(lights, l => Assert.Equal(0.85f, l.transform.position.magnitude, 4));
        Assert.True(QualitySettings.pixelLightCount >= 8);
        UwUNarutoPlugin.Settings.BrightenModel.Value = false;
        Frames(1);
        Assert.All(lights, l => Assert.False(l.enabled));
    }

    [Fact]
    public void Unload_RestoresDestroyedPlayersOriginal_PluginUnpatchesAndUnloads()
    {
        GameObject plugin = Load();
        PlayerAvatar remote = Host.MakePlayer("Remote", false, Vector3.zero);
        PlayerAvatarVisuals visuals = remote.GetComponentInChildren<PlayerAvatarVisuals>(true)!;
        Transform client = remote.flashlightController.FollowTransformClient;
        Frames(2);
        GameObject model = Host.Model(remote)!;

        // Destroying the visuals object also destroys the model, and the original mesh and
        // flashlight follow are still put back.
        UnityEngine.Object.Destroy(visuals.gameObject);
        Assert.True(model == null);
        Assert.True(visuals.meshParent.activeSelf);
        Assert.Same(client, remote.flashlightController.FollowTransformClient);
        // Destroying the plugin clears the loaded assets and its hooks, so a player joining
        // afterwards gets no avatar.
        UnityEngine.Object.Destroy(plugin);
        Assert.False(UwUNarutoAssets.Ready);
        Assert.Null(Join(false).GetComponentInChildren<UwUNarutoAvatar>(true));
    }
}
