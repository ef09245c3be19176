/*
 * Runs the JustCauseEject script through the example host and the stub world, one behaviour per
 * test. Each test first calls Program.Start or StartWith, which clear the shared static world,
 * build the two driven cars and create a new script. Each test then feeds Program.Run the same
 * steps the example host takes from its command line. Results are read back from the stub's state:
 * seats, velocities, doors, the Calls each entity records, the subtitles shown and
 * World.Explosions. StartWith edits JustCauseEject.ini in the test assembly's folder only for the
 * length of Start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

// The world is static, as the game's is, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JustCauseEjectTests
{
    /// <summary>
    /// Read afresh on each use, because every Start clears the world and puts a new player ped at
    /// the origin.
    /// </summary>
    static Ped Player => Game.Player.Character;

    static void Run(params string[] steps)
    {
        foreach (string step in steps)
            Program.Run(step);
    }

    // Starts the example's world with settings of JustCauseEject.ini changed, e.g. "EjectKey=Z".
    static void StartWith(params string[] settings)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JustCauseEject.ini");
        string text = File.ReadAllText(path);
        // Each "Key=Value" replaces every "Key=" line up to its end, since '.' stops at a line
        // break. For example, "EjectKey=Z" turns the line starting "EjectKey=" into "EjectKey=Z".
        // The key goes into the pattern unescaped and unanchored.
        File.WriteAllText(path, settings.Aggregate(text, (t, s) => Regex.Replace(t, s.Split('=')[0] + "=.*", s)));
        try
        {
            // The script has to read its settings while Start constructs it, because the file is
            // put back right after this call.
            Program.Start();
        }
        finally
        {
            // Restored in finally, so a failing Start still leaves the file unchanged for the
            // tests that follow.
            File.WriteAllText(path, text);
        }
    }

    static bool IsOn(Vehicle vehicle)
    {
        // In the stub this is true only when the player is out of every seat and standing within
        // the car's footprint, 0 to 1.5 above its roof.
        return Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, Player, vehicle);
    }

    [Fact]
    public void SettingsAreReadInTheirOrderWithFractionalNumbers()
    {
        StartWith("EjectKey=Z", "UpwardPushForce=16.5", "MinimumSpeed=30.5");
        Run("X", "Z");
        Assert.True(Player.IsInVehicle());
        Run("speed=31", "Z");
        Assert.False(Player.IsInVehicle());
        // The eject only happens on the second Z press, once the car's speed of 31 exceeds the
        // 30.5 set as MinimumSpeed.
        Assert.Equal(33f, Player.Velocity.Z);

        // A locale with a decimal comma reads the same file alike.
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // A decimal comma culture is set only while the script is created, which is when the
        // settings are read. Speed 31 then ejects only if "30.5" was read as 30.5 rather than as
        // 305.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            StartWith("MinimumSpeed=30.5");
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
        Run("speed=31", "X");
        Assert.False(Player.IsInVehicle());
    }

    [Fact]
    public void EjectFromTheDriverSeatOpensTheDoorAndParachutesUp()
    {
        Program.Start();
        Run("X", "2");
        Assert.False(Player.IsInVehicle());
        Assert.True(Program.Car.IsDoorOpen(VehicleDoor.FrontLeftDoor));
        Assert.Equal(new Vector3(0, 0, 3), Player.Position);
        Assert.Equal(32f, Player.Velocity.Z);
        Assert.Equal(1, Player.ParachuteState);
        // The stub records unanswered natives with their arguments in invariant form, so these are
        // the target's three coordinates.
        Assert.Contains("TASK_PARACHUTE_TO_TARGET 0 0 3", Player.Calls);
        Assert.Equal(10f, Player.Canopy.Velocity.Z);
        Assert.Contains("Press \"E\" to explode vehicle.", UI.Subtitles);
        Run("E");
        Assert.True(Program.Car.IsDead);
        Assert.Single(World.Explosions);
    }

    [Fact]
    public void EjectFromTheRoofOfADrivenCarLeavesItWhole()
    {
        Program.Start();
        // The first C lands on the player's own roof, the second on the car 3 to the right, and X
        // ejects from there.
        Run("C", "C", "X");
        Assert.False(IsOn(Program.OtherCar));
        Assert.Equal(1, Player.ParachuteState);
        Assert.False(Program.OtherCar.IsDoorOpen(VehicleDoor.FrontLeftDoor));
        Assert.DoesNotContain("Press \"E\" to explode vehicle.", UI.Subtitles);
        Run("E");
        Assert.False(Program.OtherCar.IsDead);
        Assert.Empty(World.Explosions);
    }

    [Fact]
    public void EjectIsIgnoredBelowMinimumSpeedOrInThePauseMenu()
    {
        Program.Start();
        // speed=15 keeps the car's heading and sets only its speed, here half of the starting 30.
        Run("speed=15", "X");
        Assert.True(Player.IsInVehicle());
        Game.PauseMenuActive = true;
        Run("speed=30", "X");
        Assert.True(Player.IsInVehicle());
    }

    [Fact]
    public void VehicleLeftBehindExplodesOnceWhenItStops()
    {
        Program.Start();
        // The first car is stopped once it has been left behind, and three frames follow. A single
        // explosion shows that the blast is not repeated on later frames.
        Run("X", "speed=0", "3");
        Assert.True(Program.Car.IsDead);
        Assert.Single(World.Explosions);
    }

    [Fact]
    public void VehicleLeftBehindExplodesOnASpeedDropOrAnUpwardJump()
    {
        Program.Start();
        // A drop from 30 to 25 sets nothing off, while the drop to 14 in the next frame does.
        Run("X", "speed=25", "1");
        Assert.Empty(World.Explosions);
        Run("speed=14", "1");
        Assert.Single(World.Explosions);

        Program.Start();
        Run("X");
        // Forward speed is kept and only 3 of upward speed is added.
        Program.Car.Velocity = new Vector3(0, 30, 3);
        Run("1");
        Assert.Single(World.Explosions);
    }

    [Fact]
    public void JumpOntoTheRoofOfTheDrivenCar()
    {
        Program.Start();
        Run("C");
        Assert.False(Player.IsInVehicle());
        Assert.True(IsOn(Program.Car));
        // The jump keeps the car's 30 along Y and adds a downward 2.
        Assert.Equal(new Vector3(0, 30, -2), Player.Velocity);
    }

    [Fact]
    public void JumpFromRoofToTheNextCarLeavesTheFirstToExplode()
    {
        Program.Start();
        Run("C", "1");
        Assert.StartsWith("Press \"C\" to jump to vehicle", UI.Subtitles.Last());
        Run("C");
        Assert.True(IsOn(Program.OtherCar));
        Run("E");
        Assert.True(Program.Car.IsDead);
        Assert.False(Program.OtherCar.IsDead);
    }

    [Fact]
    public void JumpFromABikeToACarLeavesTheBikeToExplode()
    {
        Program.Start();
        // The model is swapped to a bike after the player is seated, so IsOnBike holds for the car
        // already being driven.
        Program.Car.Model = new Model(ModelKind.Bike);
        Run("C");
        Assert.True(IsOn(Program.OtherCar));
        Run("E");
        Assert.True(Program.Car.IsDead);
    }

    [Fact]
    public void JumpAcrossPicksTheClosestVehicleInReach()
    {
        Program.Start();
        // This car at X = -2 is nearer than the other car at X = 3, so it is the one the second
        // jump picks.
        Vehicle closer = World.CreateVehicle(new Model(ModelKind.Car), new Vector3(-2, 0, 0));
        Run("C", "C");
        Assert.True(IsOn(closer));
    }

    [Fact]
    public void StealTheDrivenCarUnderfoot()
    {
        Program.Start();
        Ped driver = Program.OtherCar.GetPedOnSeat(VehicleSeat.Driver);
        Run("C", "C", "VehicleExit");
        Assert.Contains(UI.Subtitles, s => s.EndsWith("Press enter vehicle key to steal vehicle"));
        Assert.Same(Program.OtherCar, Player.CurrentVehicle);
        Assert.False(driver.IsInVehicle());
    }

    [Fact]
    public void TapOfVehicleExitRollsOutOfTheLeftSide()
    {
        Program.Start();
        Run("VehicleExit");
        Assert.False(Player.IsInVehicle());
        // The third argument compares to 3 decimal places, allowing for float rounding in the
        // turned offset.
        Assert.Equal(-2.5f, Player.Position.X, 3);
        Assert.True(Program.Car.IsDoorOpen(VehicleDoor.FrontLeftDoor));
        Assert.Contains("PlayAnimation skydive@parachute@ land_roll", Player.Calls);
        Run("E");
        Assert.True(Program.Car.IsDead);
    }

    [Fact]
    public void NoRollOutAfterALongHoldOrFromABoat()
    {
        Program.Start();
        // Adding the control straight to the set, with an empty set the frame before, makes it
        // count as just pressed in the next frame.
        Game.ControlsDown.Add(GTA.Control.VehicleExit);
        Run("1");
        // The hold is timed by the clock, not by frames, so the test waits 1.1 s of real time
        // between the press frame and the release frame.
        Thread.Sleep(1100);
        Game.ControlsDown.Clear();
        Run("1");
        Assert.True(Player.IsInVehicle());
        Program.Car.Model = new Model(ModelKind.Boat);
        Run("VehicleExit");
        Assert.True(Player.IsInVehicle());
    }

    [Fact]
    public void SprintUnderAnOpenCanopyThrustsAndPuffsSmoke()
    {
        Program.Start();
        Run("X", "state=2");
        Game.ControlsDown.Add(GTA.Control.Sprint);
        // Over 20 frames of held Sprint, thrust is set to 2.5 and exactly two smoke puffs start on
        // the canopy.
        Run("20");
        Assert.Equal("SET_PED_PARACHUTE_TASK_THRUST 2.5", Player.Calls.Last(c => c.StartsWith("SET_PED_PARACHUTE_TASK_THRUST")));
        Assert.Equal(2, Player.Canopy.Calls.Count(c => c.StartsWith("START_PARTICLE_FX_NON_LOOPED_ON_ENTITY")));
        Game.ControlsDown.Clear();
        // On release the thrust is set back to 0 in the very next frame.
        Run("1");
        Assert.Equal("SET_PED_PARACHUTE_TASK_THRUST 0", Player.Calls.Last());
    }

    [Fact]
    public void SprintDoesNotThrustWithThrustersOff()
    {
        StartWith("ParachuteThrusters=false");
        Run("X", "state=2");
        Game.ControlsDown.Add(GTA.Control.Sprint);
        Run("1");
        Assert.Equal("SET_PED_PARACHUTE_TASK_THRUST 0", Player.Calls.Last());
    }

    [Fact]
    public void CanopyMomentumIsHandedOnAndTheParachutePutAwayHigh()
    {
        Program.Start();
        Run("X", "1");
        Player.Canopy.Velocity = new Vector3(4, 5, 6);
        Run("state=2", "1");
        // Setting Position while on foot moves the player, and in the stub the height above ground
        // is simply Z, 20 here.
        Player.Position = new Vector3(0, 0, 20);
        Run("state=3", "1");
        Assert.Equal(new Vector3(4, 5, 6), Player.Velocity);
        Assert.Contains("PlayAnimation skydive@base fall_glide_to_free_idle", Player.Calls);
        Assert.Equal(-1, Player.ParachuteState);
    }

    [Fact]
    public void RagdollComesBackNearTheGround()
    {
        Program.Start();
        Run("C", "1");
        Assert.False(Player.CanRagdoll);
        // Height 1 above the flat ground counts as near it, and ragdoll is allowed again.
        Player.Position = new Vector3(0, 0, 1);
        Run("1");
        Assert.True(Player.CanRagdoll);
    }
}
