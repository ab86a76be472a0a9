using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// Builds the stand-in game's objects the way the game's prefabs lay them out.
/// </summary>
internal static class World
{
    public static readonly BodyIndex LoaderIndex = BodyCatalog.RegisterBody("LoaderBody");
    public static readonly BodyIndex EnforcerIndex = BodyCatalog.RegisterBody("EnforcerBody");

    // A body with health, team, motors, facing, aim, a model animator with the "FullBody, Override"
    // layer, the named state machines and, added last, the network state machine over them.
    public static CharacterBody Body(BodyIndex index, bool authority, Vector3 position, params string[] machines)
    {
        var gameObject = new GameObject(index == LoaderIndex ? "LoaderBody" : index == EnforcerIndex ? "EnforcerBody" : "Body");
        gameObject.transform.position = position;
        // The caller sets authority: tests pass true for the client's own Loader and false for a
        // remote body whose motion comes only from position changes.
        gameObject.AddComponent<NetworkIdentity>().hasAuthority = authority;
        CharacterBody body = gameObject.AddComponent<CharacterBody>();
        body.bodyIndex = index;
        gameObject.AddComponent<HealthComponent>();
        gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        gameObject.AddComponent<KinematicCharacterMotor>();
        gameObject.AddComponent<CharacterMotor>();
        gameObject.AddComponent<CharacterDirection>();
        gameObject.AddComponent<InputBankTest>();
        var model = new GameObject("Model");
        model.transform.SetParent(gameObject.transform, false);
        Animator animator = model.AddComponent<Animator>();
        animator.AddLayer("Base Layer");
        animator.AddLayer("FullBody, Override");
        gameObject.AddComponent<ModelLocator>().modelTransform = model.transform;
        foreach (string machine in machines)
        {
            gameObject.AddComponent<EntityStateMachine>().customName = machine;
        }

        gameObject.AddComponent<NetworkStateMachine>();
        return body;
    }

    /// <summary>
    /// Tests enter BaseChargeFist on the "Body" machine and FireHook on the "Hook" machine, found
    /// by these names.
    /// </summary>
    public static CharacterBody Loader(bool authority = true, Vector3 position = default) =>
        Body(LoaderIndex, authority, position, "Body", "Hook");

    // A hurt box on its own body, a target for searches and blasts.
    public static CharacterBody Target(Vector3 position, TeamIndex team = TeamIndex.Monster)
    {
        CharacterBody body = Body(BodyCatalog.RegisterBody("TargetBody"), false, position, "Body");
        body.teamComponent.teamIndex = team;
        // Aim pushes the target's timed snapshots into this component, and aim lead reads its
        // motion from them.
        body.gameObject.AddComponent<CharacterNetworkTransform>();
        body.gameObject.AddComponent<HurtBox>().healthComponent = body.healthComponent;
        return body;
    }

    // The Loader's two hook projectiles, registered in the projectile catalog.
    public static readonly GameObject LoaderHook = Hook("LoaderHook");
    public static readonly GameObject LoaderYankHook = Hook("LoaderYankHook");

    /// <summary>
    /// Static field initializers run in textual order before this body, so both hooks exist when
    /// the catalog is given them.
    /// </summary>
    static World()
    {
        ProjectileCatalog.SetProjectilePrefabs([LoaderHook, LoaderYankHook]);
    }

    private static GameObject Hook(string name)
    {
        var prefab = new GameObject(name).MarkAsPrefab();
        prefab.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
        prefab.AddComponent<ProjectileController>();
        ProjectileSimple simple = prefab.AddComponent<ProjectileSimple>();
        // Speed 80 m/s over a maximum travel of 80 m gives the 1 s base flight time that the
        // deadline and reach tests build on.
        simple.desiredForwardSpeed = 80f;
        simple.lifetime = 5f;
        prefab.AddComponent<ProjectileGrappleController>().maxTravelDistance = 80f;
        prefab.AddComponent<ProjectileStickOnImpact>();
        prefab.AddComponent<ProjectileNetworkTransform>();
        // This 1 m radius is the "+ radius 1 m" added to the crosshair's reach in the tests.
        prefab.AddComponent<SphereCollider>().radius = 1f;
        // The hook's flight and return states run on this "Main" machine, where the tests watch
        // for ReturnState.
        prefab.AddComponent<EntityStateMachine>().customName = "Main";
        return prefab;
    }
}
