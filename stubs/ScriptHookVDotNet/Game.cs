// Stand-in for the game and its script host: the world, input, subtitles, natives and the Script
// base class. A host program sets up the world and input and raises Tick and KeyUp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public enum Control { Sprint, VehicleExit }

    public enum ExplosionType { Blimp }

    public class Player
    {
        public Ped Character { get; internal set; }
    }

    public static class World
    {
        internal static readonly List<Vehicle> Vehicles = new List<Vehicle>();
        internal static readonly List<Ped> Peds = new List<Ped>();
        internal static readonly List<Prop> Objects = new List<Prop>();
        internal static readonly Player Player = new Player();
        public static readonly List<Vector3> Explosions = new List<Vector3>();

        static World()
        {
            Clear();
        }

        // Empties the world and input, and puts a new player ped at the origin.
        public static void Clear()
        {
            Vehicles.Clear();
            Peds.Clear();
            Objects.Clear();
            Explosions.Clear();
            UI.Subtitles.Clear();
            Game.KeysDown.Clear();
            Game.ControlsDown.Clear();
            Game.EndFrame();
            Game.PauseMenuActive = false;
            Player.Character = CreatePed(new Vector3());
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position)
        {
            Vehicle vehicle = new Vehicle(model) { Position = position };
            Vehicles.Add(vehicle);
            return vehicle;
        }

        public static Ped CreatePed(Vector3 position)
        {
            Ped ped = new Ped { Position = position };
            Peds.Add(ped);
            return ped;
        }

        public static Vehicle[] GetAllVehicles()
        {
            return Vehicles.ToArray();
        }

        /// <summary>
        /// Type, radius and camera shake are ignored; the stub only records and prints the
        /// position, whereas the game sets off a blast that harms what is near.
        /// </summary>
        public static void AddExplosion(Vector3 position, ExplosionType type, float radius, float cameraShake)
        {
            Explosions.Add(position);
            Console.WriteLine("Explosion at " + position);
        }

        internal static bool Exists(Entity entity)
        {
            return Vehicles.Contains(entity) || Peds.Contains(entity) || Objects.Contains(entity);
        }

        // One-at-a-time hash of the lower-case string, as model names are hashed.
        internal static int HashKey(string text)
        {
            uint hash = 0;
            foreach (char c in text.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }

    public static class Game
    {
        // This frame's input, set by the host; the controls held in the frame before are kept
        // so that a press or release is seen in the frame it happens.
        public static readonly HashSet<Keys> KeysDown = new HashSet<Keys>();
        public static readonly HashSet<Control> ControlsDown = new HashSet<Control>();
        static readonly HashSet<Control> controlsBefore = new HashSet<Control>();
        public static bool PauseMenuActive;

        public static Player Player => World.Player;

        public static bool IsKeyPressed(Keys key)
        {
            return KeysDown.Contains(key);
        }

        /// <summary>
        /// The index, which the library passes to the native to pick the control group, is ignored
        /// here, as it is in the two Just checks below.
        /// </summary>
        public static bool IsControlPressed(int index, Control control)
        {
            return ControlsDown.Contains(control);
        }

        public static bool IsControlJustPressed(int index, Control control)
        {
            return ControlsDown.Contains(control) && !controlsBefore.Contains(control);
        }

        public static bool IsControlJustReleased(int index, Control control)
        {
            return !ControlsDown.Contains(control) && controlsBefore.Contains(control);
        }

        internal static void EndFrame()
        {
            controlsBefore.Clear();
            controlsBefore.UnionWith(ControlsDown);
        }
    }

    public static class UI
    {
        // Each subtitle shown, once while it stays the same.
        public static readonly List<string> Subtitles = new List<string>();

        public static void ShowSubtitle(string text)
        {
            ShowSubtitle(text, 2500);
        }

        /// <summary>
        /// Duration is ignored here, whereas the game keeps the text on screen for that many
        /// milliseconds.
        /// </summary>
        public static void ShowSubtitle(string text, int duration)
        {
            if (Subtitles.Count > 0 && Subtitles[Subtitles.Count - 1] == text)
                return;
            Subtitles.Add(text);
            Console.WriteLine("Subtitle: " + text);
        }
    }

    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyUp;

        /// <summary>
        /// Returns at once in this stub; in the script host, Wait hands control back to the game
        /// for at least the given time.
        /// </summary>
        public static void Wait(int milliseconds)
        {
        }

        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
            Game.EndFrame();
        }

        public void RaiseKeyUp(Keys key)
        {
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        GET_PED_PARACHUTE_STATE, GET_ENTITY_HEIGHT_ABOVE_GROUND, GET_ENTITY_HEIGHT, IS_PED_ON_SPECIFIC_VEHICLE,
        IS_PED_ON_VEHICLE, GET_CLOSEST_OBJECT_OF_TYPE, GET_HASH_KEY, DOES_ENTITY_EXIST, IS_PAUSE_MENU_ACTIVE,
        SET_PED_PARACHUTE_TASK_THRUST, SET_ENTITY_PROOFS, TASK_PARACHUTE_TO_TARGET,
        REQUEST_NAMED_PTFX_ASSET, USE_PARTICLE_FX_ASSET, START_PARTICLE_FX_NON_LOOPED_ON_ENTITY
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments)
        {
            Call<object>(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            return (T)answer(hash, arguments);
        }

        /// <summary>
        /// The game runs the named native; this stub answers only the hashes in the switch, from
        /// its own state, and returns null for the rest.
        /// </summary>
        static object answer(Hash hash, object[] arguments)
        {
            Ped ped = arguments.FirstOrDefault() as Ped;
            switch (hash)
            {
                case Hash.GET_PED_PARACHUTE_STATE:
                    return ped.ParachuteState;
                case Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND:
                    return ((Entity)arguments[0]).HeightAboveGround;
                case Hash.GET_ENTITY_HEIGHT:
                    Vehicle vehicle = (Vehicle)arguments[0];
                    return vehicle.Position.Z + vehicle.RoofHeight - Convert.ToSingle(arguments[3]);
                case Hash.IS_PED_ON_SPECIFIC_VEHICLE:
                    return arguments[1] != null && ((Vehicle)arguments[1]).Carries(ped);
                case Hash.IS_PED_ON_VEHICLE:
                    return World.Vehicles.Any(v => v.Carries(ped));
                case Hash.GET_CLOSEST_OBJECT_OF_TYPE:
                    Vector3 point = new Vector3(Convert.ToSingle(arguments[0]), Convert.ToSingle(arguments[1]), Convert.ToSingle(arguments[2]));
                    return World.Objects.Where(o => o.ModelHash == Convert.ToInt32(arguments[4]) && o.Position.DistanceTo(point) <= Convert.ToSingle(arguments[3]))
                        .OrderBy(o => o.Position.DistanceTo(point)).FirstOrDefault();
                case Hash.GET_HASH_KEY:
                    return World.HashKey((string)arguments[0]);
                case Hash.DOES_ENTITY_EXIST:
                    return World.Exists((Entity)arguments[0]);
                case Hash.IS_PAUSE_MENU_ACTIVE:
                    return Game.PauseMenuActive;
            }
            // Any other call is recorded on the entity it names, with its other arguments.
            Entity entity = arguments.OfType<Entity>().FirstOrDefault();
            if (entity != null)
                entity.Calls.Add(hash + " " + string.Join(" ", arguments.Where(a => !(a is Entity)).Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))));
            return null;
        }
    }
}
