using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// J7-J12: an Enforcer client with a 0.2 s round trip (U = 0.1 s) dashes; the test plays the
/// server, whose answers reach the client one round trip after the dash starts.
/// </summary>
public class EnforcerPatchTests
{
    private static readonly List<GameObject> Made = new List<GameObject>();

    [Fact]
    public void FeedbackPlaysOnceTakesAnRttSampleAndFallsBackWhenNoVehicleArrives() => Run(() =>
    {
        int from = Host.Lines().Length;
        CharacterBody body = Enforcer(new Vector3(1000f, 0f, 0f));
        Animator animator = body.modelLocator.modelAnimator;
        Dash(body);
        Assert.Equal(1, animator.PlayCount("ShieldTackleLoop"));
        Host.Run(0.2f);
        Arrive(body, body.transform.position);
        Host.Run(0.05f);
        Assert.Equal(1, animator.PlayCount("ShieldTackleLoop"));
        Assert.Contains(Host.Lines().Skip(from), line => line.Contains("seatPassenger=EnforcerBody") && line.Contains("measuredSample=0.200s"));

        CharacterBody stranded = Enforcer(new Vector3(1100f, 0f, 0f));
        animator = stranded.modelLocator.modelAnimator;
        EntityStateMachine machine = Dash(stranded).outer;
        Host.Run(0.95f);
        Assert.IsType<ProxyShieldDashHeavy>(machine.state);
        Host.Run(0.1f);
        Assert.IsType<Idle>(machine.state);
        int layer = animator.GetLayerIndex("FullBody, Override");
        Assert.Equal(Animator.StringToHash("ShieldTackleExit"), animator.GetCurrentAnimatorStateInfo(layer).shortNameHash);
        // The late answer takes up the stranded enter, so no later test pairs with it.
        Arrive(stranded, stranded.transform.position);
    }, ghost: false);

    [Fact]
    public void StartLeadMovesTheReportedStartAheadByCappedLatencyAndShortOfAWall() => Run(() =>
    {
        CharacterBody body = Enforcer(new Vector3(2000f, 0f, 0f));
        body.characterDirection.forward = new Vector3(0f, 0.6f, 0.8f);
        body.characterMotor.velocity = new Vector3(3f, 5f, 20f);
        // 20 m/s along the flattened facing, for min(U, cap) = 0.05 s, then 0.1 s up to a wall at 1.8 m.
        PatchConfig.StartLeadCapSeconds.Value = 0.05f;
        Assert.Equal(1.0f, Dash(body).positionFromAuthority.z, 3);

        PatchConfig.StartLeadCapSeconds.Value = 0.25f;
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        Made.Add(wall);
        wall.transform.position = new Vector3(2000f, 0f, 2.3f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
        Assert.Equal(new Vector3(2000f, 0f, 1.3f), Dash(body).positionFromAuthority);
    }, feedback: false, ghost: false);

    [Fact]
    public void DashLengthScalesOnlyTheOwnersDuration() => Run(() =>
    {
        PatchConfig.EnforcerDashLengthMultiplier.Value = 1.5f;
        try
        {
            Assert.Equal(0.75f, Dash(Enforcer(new Vector3(3000f, 0f, 0f))).inOverrideDurationFromAuthority, 5);
            Assert.Equal(0.5f, Dash(Enforcer(new Vector3(3100f, 0f, 0f), false)).inOverrideDurationFromAuthority, 5);
        }
        finally
        {
            PatchConfig.EnforcerDashLengthMultiplier.Value = 1f;
        }
    }, feedback: false);

    [Fact]
    public void ExitSmoothingGlidesToTheVehicleButSnapsAcrossATeleport() => Run(() =>
    {
        CharacterBody body = Enforcer(new Vector3(4000f, 0f, 0f));
        Dash(body);
        Host.Run(0.2f);
        VehicleSeat seat = Arrive(body, body.transform.position);
        EntityStateMachine vehicle = seat.GetComponent<EntityStateMachine>();
        Host.Run(0.1f);
        // Seated at z = 0 while the server's vehicle ended 1 m on; the exit glides there in 0.15 s.
        vehicle.SetState(new VehicleShieldDashExit(body, new Vector3(4000f, 0f, 1f)));
        seat.SetPassenger(null);
        Assert.Equal(0f, body.transform.position.z, 4);
        Host.Run(0.05f);
        Assert.Equal(1f / 3f, body.transform.position.z, 3);
        Host.Run(0.1f);
        Assert.Equal(1f, body.transform.position.z, 4);

        seat.SetPassenger(body.gameObject);
        vehicle.SetState(new VehicleShieldDashExit(body, new Vector3(4000f, 0f, 50f)));
        seat.SetPassenger(null);
        Assert.Equal(50f, body.transform.position.z, 4);
    }, feedback: false, ghost: false);

    [Fact]
    public void GhostDashAdvancesAlongTheCurveThenBlendsIntoTheSeat() => Run(() =>
    {
        int from = Host.Lines().Length;
        CharacterBody body = Enforcer(new Vector3(5000f, 0f, 0f));
        ProxyShieldDash dash = Dash(body);
        // The lead (12 m/s x U), then the curve 1.2 -> 0.4 x 10 m/s over the 0.5 s dash.
        Assert.Equal(1.2f, dash.positionFromAuthority.z, 3);
        Host.Run(0.1f);
        Assert.Equal(1.2f, body.transform.position.z, 2);
        Host.Run(0.1f);
        Assert.Equal(2.31f, body.transform.position.z, 2);

        // The seat at 1.2 m does not snap the body back; it blends there over U.
        Arrive(body, dash.positionFromAuthority);
        Host.Run(1f / 60f);
        Assert.Equal(2.31f, body.transform.position.z, 2);
        Host.Run(0.05f);
        Assert.InRange(body.transform.position.z, 1.3f, 2.2f);
        Host.Run(0.06f);
        Assert.Equal(1.2f, body.transform.position.z, 3);
        Assert.Contains(Host.Lines().Skip(from), line => line.Contains("EnforcerGhostDash: handoff done"));

        // A seat 20 m past the reported start lies beyond the predicted travel plus margin: the ghost ends.
        CharacterBody far = Enforcer(new Vector3(5100f, 0f, 0f));
        Vector3 start = Dash(far).positionFromAuthority;
        Host.Run(0.2f);
        Arrive(far, start + new Vector3(0f, 0f, 20f));
        Host.Run(1f / 60f);
        Assert.Contains(Host.Lines().Skip(from), line => line.Contains("EnforcerGhostDash: seat too far"));
    }, localEnd: false);

    [Fact]
    public void LocalEndEndsTheDashAtTheGhostsEndAndAbsorbsTheLateVanillaExit() => Run(() =>
    {
        int from = Host.Lines().Length;
        CharacterBody body = Enforcer(new Vector3(6000f, 0f, 0f));
        body.GetComponent<EnforcerVehicleDashController>().vehiclePrefab.GetComponent<VehicleSeat>().passengerState = typeof(ProxyShieldDashHeavy);
        Animator animator = body.modelLocator.modelAnimator;
        ProxyShieldDash dash = Dash(body);
        EntityStateMachine machine = dash.outer;
        Host.Run(0.2f);
        VehicleSeat seat = Arrive(body, dash.positionFromAuthority);
        // The ghost's motion (U + 0.5 s) ends at 0.6 s: the body leaves the seat and the dash.
        Host.Run(0.5f);
        Assert.Null(body.currentVehicle);
        Assert.IsType<Idle>(machine.state);
        Assert.Equal(1, animator.PlayCount("ShieldTackleExit"));
        Vector3 end = body.transform.position;
        Assert.Equal(5.13f, end.z, 2);

        // The server, still seating the body, ends its dash 0.4 m further on.
        seat.SetPassenger(body.gameObject);
        seat.GetComponent<EntityStateMachine>().SetState(new VehicleShieldDashExit(body, end + new Vector3(0f, 0f, 0.4f)));
        seat.SetPassenger(null);
        Host.Run(0.05f);
        Assert.IsType<Idle>(machine.state);
        Assert.Equal(1, animator.PlayCount("ShieldTackleExit"));
        Assert.Equal(end, body.transform.position);
        Assert.Contains(Host.Lines().Skip(from), line => line.Contains("EnforcerLocalEnd: vanilla exit absorbed"));
    });

    [Fact]
    public void LocalEndWithoutASeatStillSendsTheBodyToMain() => Run(() =>
    {
        CharacterBody body = Enforcer(new Vector3(7000f, 0f, 0f));
        EntityStateMachine machine = Dash(body).outer;
        Host.Run(0.65f);
        Assert.IsType<Idle>(machine.state);
        Assert.Equal(5.13f, body.transform.position.z, 2);
    }, feedback: false);

    // Runs a test with a 0.2 s round trip and the Enforcer patches switched as asked, then puts
    // the shared state back and destroys what the test made.
    private static void Run(Action test, bool feedback = true, bool ghost = true, bool localEnd = true)
    {
        _ = Host.Plugin;
        Host.Network.filteredClientRttFrame = 0.2;
        PatchConfig.EnforcerFeedback.Value = feedback;
        PatchConfig.EnforcerGhostDash.Value = ghost;
        PatchConfig.EnforcerLocalEnd.Value = localEnd;
        try
        {
            test();
        }
        finally
        {
            Host.Network.filteredClientRttFrame = 0;
            PatchConfig.EnforcerFeedback.Value = true;
            PatchConfig.EnforcerGhostDash.Value = true;
            PatchConfig.EnforcerLocalEnd.Value = true;
            Made.ForEach(UnityEngine.Object.Destroy);
            Made.Clear();
        }
    }

    // An Enforcer body whose dash controller makes its vehicle from a prefab: a seat that holds
    // the passenger's motor, with its own state machine and identity.
    private static CharacterBody Enforcer(Vector3 position, bool authority = true)
    {
        CharacterBody body = World.Body(World.EnforcerIndex, authority, position, "Body");
        var prefab = new GameObject("EnforcerVehicle").MarkAsPrefab();
        prefab.AddComponent<NetworkIdentity>();
        var seatPosition = new GameObject("SeatPosition");
        seatPosition.transform.SetParent(prefab.transform, false);
        VehicleSeat seat = prefab.AddComponent<VehicleSeat>();
        seat.seatPosition = seatPosition.transform;
        seat.disablePassengerMotor = true;
        prefab.AddComponent<EntityStateMachine>().customName = "Main";
        body.gameObject.AddComponent<EnforcerVehicleDashController>().vehiclePrefab = prefab;
        Made.Add(body.gameObject);
        Made.Add(prefab);
        return body;
    }

    // The prep charge hands its timing to a heavy dash, as the skill does.
    private static ProxyShieldDash Dash(CharacterBody body)
    {
        EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        machine.SetState(new BaseShieldDashPrepCharge());
        var dash = new ProxyShieldDashHeavy();
        machine.SetState(dash);
        return dash;
    }

    // The server's answer reaching the client: the vehicle placed at the reported start, the body
    // seated in it, the vehicle dashing.
    private static VehicleSeat Arrive(CharacterBody body, Vector3 start)
    {
        var controller = body.GetComponent<EnforcerVehicleDashController>();
        controller.ActivateVehicle(start);
        var vehicle = (GameObject)typeof(EnforcerVehicleDashController)
            .GetProperty("currentVehicle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
        Made.Add(vehicle);
        VehicleSeat seat = vehicle.GetComponent<VehicleSeat>();
        seat.SetPassenger(body.gameObject);
        vehicle.GetComponent<EntityStateMachine>().SetState(new VehicleShieldDashHeavy());
        return seat;
    }
}
