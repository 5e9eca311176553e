// Job I1: a following wolf rides along, hidden and frozen, while its owner is in a vehicle.
using System.Linq;
using UnityEngine;
using Xunit;

public class VehicleTests
{
    /// <summary>A minibike beside the player, or at a spot.</summary>
    static EntityVehicle Bike(Vector3? at = null) { return (EntityVehicle)GameHost.Spawn("vehicleMinibike", at ?? GameHost.Player.position + new Vector3(1.5f, 0f, 2f)); }

    /// <summary>Drives the boarded vehicle along +x.</summary>
    static void DriveAhead(float metres) { Assert.True(GameHost.Drive(GameHost.Player.position + new Vector3(metres, 0f, 0f))); }


    /// <summary>Hidden and frozen: no renderer or collider on, bodies kinematic without gravity, no controller moves.</summary>
    static bool Parked(EntityWolfPetK23G1C w)
    {
        return w.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled) && w.GetComponentsInChildren<Collider>(true).All(c => !c.enabled)
            && w.GetComponentsInChildren<Rigidbody>(true).All(b => b.isKinematic && !b.useGravity) && !w.canCCMove;
    }

    /// <summary>Shown and free again: everything as it was before the ride.</summary>
    static bool Shown(EntityWolfPetK23G1C w)
    {
        return w.GetComponentsInChildren<Renderer>(true).All(r => r.enabled) && w.GetComponentsInChildren<Collider>(true).All(c => c.enabled)
            && w.GetComponentsInChildren<Rigidbody>(true).All(b => !b.isKinematic && b.useGravity) && w.canCCMove;
    }

    [Fact]
    public void I1_RideAlong()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityVehicle bike = Bike();
        Assert.True(GameHost.Board(bike));
        GameHost.Wait(1f);
        Assert.True(Parked(wolf));
        float start = wolf.position.x;
        DriveAhead(70f);
        GameHost.Wait(9f);
        // Carried along behind the owner, never left where it boarded.
        Assert.True(wolf.position.x > start + 40f && wolf.position.x < GameHost.Player.position.x);
        Assert.True(Play.Flat(wolf.position, GameHost.Player.position) < 28f);
        Assert.True(Parked(wolf));
        GameHost.Leave();
        GameHost.Wait(2f);
        Assert.True(Shown(wolf));
        Assert.True(Play.Flat(wolf.position, bike.position) >= 4f);
        Assert.True(Play.Flat(wolf.position, GameHost.Player.position) <= 7.5f);
        Assert.True(Mathf.Abs(wolf.position.y) < 0.2f);
    }

    [Fact]
    public void I1_NoSafeGround_WaitsHiddenThenShowsWhereItIs()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        Assert.True(GameHost.Board(Bike()));
        DriveAhead(40f);
        GameHost.Wait(5f);
        GameHost.Leave();
        // Two-high walls fill every ring the wolf could be set down on.
        Vector3 p = GameHost.Player.position;
        int px = Mathf.FloorToInt(p.x), pz = Mathf.FloorToInt(p.z);
        for (int x = px - 9; x <= px + 9; x++)
            for (int z = pz - 9; z <= pz + 9; z++)
            {
                float d = Play.Flat(new Vector3(x + 0.5f, 0f, z + 0.5f), p);
                if (d >= 2.5f && d <= 8.5f) for (int y = 0; y < 2; y++) GameHost.PlaceBlock(Block.TerrainName, new Vector3i(x, y, z));
            }
        Vector3 parked = wolf.position;
        GameHost.Wait(2.5f);
        Assert.True(Parked(wolf));
        Assert.Contains(StandIn.Log, l => l.Contains("RIDE_DROP_WAIT_SAFE_GROUND wolf=" + wolf.entityId));
        // The fallback comes on the first wolf tick (every 0.35 s) 5 s after the dismount.
        for (int i = 0; i < 80 && !Shown(wolf); i++) GameHost.Step();
        Assert.True(Shown(wolf));
        Assert.Contains(StandIn.Log, l => l.Contains("RIDE_UNHIDE_FALLBACK wolf=" + wolf.entityId));
        Assert.True(Play.Flat(wolf.position, parked) < 1.5f);
    }

    [Fact]
    public void I1_StayingStrayDownedOrFarWolvesDoNotBoard()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityVehicle bike = Bike();
        void TryRide(string reason, EntityVehicle vehicle = null)
        {
            GameHost.Board(vehicle ?? bike);
            GameHost.Wait(0.5f);
            Assert.False(Parked(wolf));
            // A downed wolf's tick stops before the vehicle is looked at, so only the others tell why.
            if (reason != null) Assert.Contains(StandIn.Log, l => l.Contains("VEHICLE_BOARD_BLOCKED wolf=" + wolf.entityId + " reason=" + reason));
            GameHost.Leave();
            GameHost.Wait(3.1f);   // a refusal is logged at most every 3 s
        }
        GameHost.Use(wolf, "wolfpet_stay");
        TryRide("not_follow");
        GameHost.Use(wolf, "wolfpet_follow");
        wolf.WolfPetStray = true;
        TryRide("stray");
        wolf.WolfPetStray = false;
        GameHost.Hit(wolf, null, 5000);
        Assert.True(wolf.WolfPetDowned);
        TryRide(null);
        GameHost.GiveItem("medicalFirstAidBandage", 1);
        GameHost.Use(wolf, "wolfpet_heal");
        Assert.False(wolf.WolfPetDowned);
        // A vehicle 15 m from the wolf: too far to board.
        TryRide("too_far", Bike(wolf.position + new Vector3(15f, 0f, 0f)));
    }

    [Fact]
    public void I1_InterruptedRideRestoresTheWolf()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Board(Bike());
        GameHost.Wait(1f);
        Assert.True(Parked(wolf));
        Vector3 parked = wolf.position;
        // Pack Stay (J) while riding: shown again where it was parked, as the owner still rides.
        GameHost.Press(KeyCode.J);
        GameHost.Wait(0.5f);
        Assert.Equal((int)WolfPetK23G1C.Mode.Stay, wolf.WolfPetCommand);
        Assert.True(Shown(wolf));
        Assert.Contains(StandIn.Log, l => l.Contains("RIDE_INTERRUPTED wolf=" + wolf.entityId + " relocatedNearOwner=False"));
        Assert.True(Play.Flat(wolf.position, parked) < 0.5f);
        // Told to follow it boards again; downed on the ride it is shown again.
        GameHost.Use(wolf, "wolfpet_follow");
        GameHost.Wait(1f);
        Assert.True(Parked(wolf));
        GameHost.Hit(wolf, null, 5000);
        GameHost.Wait(0.5f);
        Assert.True(wolf.WolfPetDowned);
        Assert.True(Shown(wolf));
    }
}
