// Example host: does the script host's part on the stand-in in stubs/ScriptHookVDotNet. It sets up
// a world, creates JustCauseEject from its own folder, which holds JustCauseEject.ini, and runs the
// steps named on its command line, e.g. `C C E 5 speed=0 state=2 VehicleExit`.
using System;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;

public static class Program
{
    public static JustCauseEject Script;
    public static Vehicle Car;
    public static Vehicle OtherCar;

    public static void Main(string[] args)
    {
        Start();
        foreach (string step in args)
        {
            Run(step);
            Ped player = Game.Player.Character;
            Console.WriteLine("{0}: player at {1}, {2}, parachute state {3}", step, player.Position,
                player.IsInVehicle() ? "driving " + player.CurrentVehicle.DisplayName : "on foot", player.ParachuteState);
        }
    }

    // The player drives a car at 30 along +Y, with a second driven car 3 units to its right.
    public static void Start()
    {
        World.Clear();
        Car = World.CreateVehicle(new Model(ModelKind.Car), new Vector3(0, 0, 0));
        Car.DisplayName = "CAR1";
        Car.Velocity = new Vector3(0, 30, 0);
        Game.Player.Character.SetIntoVehicle(Car, VehicleSeat.Driver);
        OtherCar = World.CreateVehicle(new Model(ModelKind.Car), new Vector3(3, 0, 0));
        OtherCar.DisplayName = "CAR2";
        OtherCar.Velocity = new Vector3(0, 30, 0);
        World.CreatePed(OtherCar.Position).SetIntoVehicle(OtherCar, VehicleSeat.Driver);
        Script = new JustCauseEject();
    }

    // A number runs that many frames; a control is pressed for one frame and released the next;
    // a key is held for one frame, then released, raising KeyUp; speed=N sets the first car's
    // speed and state=N the player's parachute state.
    public static void Run(string step)
    {
        int frames;
        GTA.Control control;
        Keys key;
        if (step.StartsWith("speed="))
            Car.Velocity = Vector3.Multiply(JustCauseEject.RotationToDirection(Car.Rotation), float.Parse(step.Substring(6), CultureInfo.InvariantCulture));
        else if (step.StartsWith("state="))
            Game.Player.Character.ParachuteState = int.Parse(step.Substring(6));
        else if (int.TryParse(step, out frames))
            for (int i = 0; i < frames; i++)
                Script.RaiseTick();
        else if (Enum.TryParse(step, out control))
        {
            Game.ControlsDown.Add(control);
            Script.RaiseTick();
            Game.ControlsDown.Remove(control);
            Script.RaiseTick();
        }
        else if (Enum.TryParse(step, out key))
        {
            Game.KeysDown.Add(key);
            Script.RaiseTick();
            Game.KeysDown.Remove(key);
            Script.RaiseKeyUp(key);
        }
        else
            throw new ArgumentException("Unknown step: " + step);
    }
}
