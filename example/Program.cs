// The start: does BepInEx's and the game's part for the Reina Kuroda plugin and prints what a player would see.
// Settings: BepInEx/config/com.alranix.repo.uwunaruto.cfg under the current directory, written on the first run.
using System;
using System.Linq;
using Alranix.REPO.UwUNaruto;
using UnityEngine;

// Adding the plugin runs its Awake at once, before the camera and players exist; Start and every
// Update wait for the first Engine.Frame inside Step.
GameObject plugin = Host.LoadPlugin();
Camera camera = Host.MakeCamera();
PlayerAvatar local = Host.MakePlayer("Local", true, new Vector3(0f, 0f, 0f));
PlayerAvatar remote = Host.MakePlayer("Remote", false, new Vector3(2f, 0f, 4f));

// The first of these frames runs Start on every running behaviour in the scene, the plugin's and
// the players' alike, before any Update.
Step("players join", 10);
remote.isMoving = true;
Step("remote walks", 30, walk: 1.5f);
remote.isSprinting = true;
Step("remote sprints", 30, walk: 5f);
remote.isTumbling = true;
Step("remote tumbles", 30);
remote.isMoving = remote.isSprinting = remote.isTumbling = false;
Step("remote stands", 30);
local.GetComponentInChildren<PlayerAvatarVisuals>(true)!.ShowSelfOverride(0.5f);
Step("game shows the local player her own body", 5);
Step("local presses V", 30, key: KeyCode.V);
Step("local scrolls the wheel", 10, scroll: 0.3f);
Step("local presses V again", 30, key: KeyCode.V);
// In this stub, destroying the manager runs the plugin's OnDisable and OnDestroy immediately. No
// frame or printout follows, so nothing shows what they undo.
UnityEngine.Object.Destroy(plugin);

void Step(string what, int frames, float walk = 0f, float scroll = 0f, KeyCode key = KeyCode.None)
{
    for (int i = 0; i < frames; i++)
    {
        // walk is in units per simulated second. At 1/60 s a frame, 30 frames at walk 5 move the
        // remote 2.5 units along z.
        remote.transform.position += new Vector3(0f, 0f, walk / 60f);
        // Scroll and key are given only on the first frame. Input is replaced every frame, so
        // GetKeyDown sees a single press, not one per frame.
        Engine.Frame(1f / 60f, i == 0 ? scroll : 0f, i == 0 ? key : KeyCode.None);
    }
    string view = CameraPosition.instance.IsOverridden ? "held at " + camera.transform.position : "first person";
    Console.WriteLine($"{what}:\n  local: {Describe(local)}\n  remote: {Describe(remote)}\n  camera: {view}");
}

static string Describe(PlayerAvatar player)
{
    GameObject? model = Host.Model(player);
    // A model that exists but is inactive is reported the same as no model at all.
    string reina = model == null || !model.activeSelf ? "no Reina"
        : $"Reina plays {model.GetComponentInChildren<Animator>(true)!.playingClip} at {model.transform.position}, scale {model.transform.localScale.x:0.##}";
    string mesh = player.GetComponentInChildren<PlayerAvatarVisuals>(true)!.meshParent.activeSelf ? "shown" : "hidden";
    // The flashlight target is shown by object name. It reads Flashlight Client Follow until
    // something points the field at another transform.
    return $"{reina}; original mesh {mesh}; flashlight follows {player.flashlightController.FollowTransformClient.name}";
}

public static class Host
{
    // As BepInEx: the plugin on its manager object; UwUNaruto.dll and its files lie beside this program.
    public static GameObject LoadPlugin()
    {
        GameObject manager = new("BepInEx_Manager");
        manager.AddComponent<UwUNarutoPlugin>();
        return manager;
    }

    // As the game: the main camera, where it is placed and where the player aims.
    public static Camera MakeCamera()
    {
        GameObject camera = new("Main Camera");
        camera.AddComponent<CameraPosition>();
        camera.AddComponent<CameraAim>();
        return camera.AddComponent<Camera>();
    }

    // As the game: a player with its flashlight, its original mesh and its visuals.
    public static PlayerAvatar MakePlayer(string name, bool isLocal, Vector3 position)
    {
        GameObject player = new(name);
        player.transform.position = position;
        // AddComponent runs Awake before the next line sets isLocal, so Awake sees false for both
        // players; the value is first visible to Start.
        PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
        avatar.isLocal = isLocal;
        FlashlightController flashlight = Child(player, "Flashlight").AddComponent<FlashlightController>();
        flashlight.FollowTransformLocal = Child(player, "Flashlight Local Follow").transform;
        flashlight.FollowTransformClient = Child(player, "Flashlight Client Follow").transform;
        flashlight.mesh = Child(flashlight.gameObject, "Flashlight Mesh").AddComponent<MeshRenderer>();
        flashlight.meshShadows = Child(flashlight.gameObject, "Flashlight Shadows").AddComponent<MeshRenderer>();
        avatar.flashlightController = flashlight;
        GameObject mesh = Child(player, "Mesh");
        mesh.AddComponent<MeshRenderer>();
        // As with the avatar, the visuals' Awake runs before playerAvatar and meshParent are
        // assigned, so only Start and later see them.
        PlayerAvatarVisuals visuals = Child(player, "Visuals").AddComponent<PlayerAvatarVisuals>();
        visuals.playerAvatar = avatar;
        visuals.meshParent = mesh;
        return avatar;
    }

    public static GameObject? Model(PlayerAvatar player)
    {
        // Searches the player and all its descendants, inactive ones included, for the first
        // object with exactly this name. Gives null when there is none.
        return player.gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Alranix Reina Kuroda")?.gameObject;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new(name);
        // Passing false keeps the default local values, so each child starts at its parent's
        // position with no rotation or scale of its own.
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
