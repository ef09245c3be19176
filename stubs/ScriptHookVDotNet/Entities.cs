// Stand-in for the game's script host: the entities of the game world. They keep their state
// here and answer from it; the ground is flat at Z = 0, and a ped's Position is at its feet.
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public enum VehicleSeat { Driver = -1 }

    public enum VehicleDoor { FrontLeftDoor }

    public enum VehicleRoofState { Closed, Opened }

    public enum ModelKind { Car, Bike, Bicycle, Quadbike, Boat, Plane, Helicopter, Train }

    public struct Model
    {
        public Model(ModelKind kind)
        {
            Kind = kind;
        }

        public ModelKind Kind { get; }
        public bool IsCar => Kind == ModelKind.Car;
        public bool IsBike => Kind == ModelKind.Bike;
        public bool IsBicycle => Kind == ModelKind.Bicycle;
        public bool IsQuadbike => Kind == ModelKind.Quadbike;
        public bool IsBoat => Kind == ModelKind.Boat;
        public bool IsPlane => Kind == ModelKind.Plane;
        public bool IsHelicopter => Kind == ModelKind.Helicopter;
        public bool IsTrain => Kind == ModelKind.Train;
    }

    public class Entity
    {
        protected Vector3 position;

        // What the natives and tasks did to this entity, one line a call, e.g. "Jump".
        public readonly List<string> Calls = new List<string>();

        public virtual Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vector3 Velocity { get; set; }
        public Vector3 Rotation { get; set; }
        public bool IsDead { get; set; }

        public float Heading
        {
            get { return Rotation.Z; }
            set { Rotation = new Vector3(Rotation.X, Rotation.Y, value); }
        }

        public float HeightAboveGround => Position.Z;

        public Vector3 UpVector
        {
            get
            {
                double pitch = Rotation.X * System.Math.PI / 180, roll = Rotation.Y * System.Math.PI / 180;
                Vector3 up = new Vector3((float)System.Math.Sin(roll), (float)(-System.Math.Sin(pitch) * System.Math.Cos(roll)), (float)(System.Math.Cos(pitch) * System.Math.Cos(roll)));
                return Turn(up, Heading);
            }
        }

        /// <summary>
        /// Unlike the game, where a force goes through the physics engine, this stub adds the force
        /// straight onto Velocity. A push of 32 up from rest therefore gives a Z velocity of
        /// exactly 32.
        /// </summary>
        public void ApplyForce(Vector3 force)
        {
            Velocity = Vector3.Add(Velocity, force);
        }

        public void ApplyForceRelative(Vector3 force)
        {
            ApplyForce(Turn(force, Heading));
        }

        // Turns a vector about Z by the given degrees; a heading of 90 turns +Y to -X.
        internal static Vector3 Turn(Vector3 value, float degrees)
        {
            double angle = degrees * System.Math.PI / 180;
            float cos = (float)System.Math.Cos(angle), sin = (float)System.Math.Sin(angle);
            return new Vector3(value.X * cos - value.Y * sin, value.X * sin + value.Y * cos, value.Z);
        }
    }

    public class Prop : Entity
    {
        public Prop(int modelHash)
        {
            ModelHash = modelHash;
        }

        public int ModelHash { get; }
    }

    public class Ped : Entity
    {
        public Ped()
        {
            Task = new Tasks(this);
            ParachuteState = -1;
        }

        public Tasks Task { get; }
        public bool CanRagdoll { get; set; }
        public int ParachuteState { get; set; }
        public Vehicle CurrentVehicle { get; private set; }
        public Prop Canopy { get; internal set; }

        public bool IsOnBike => IsInVehicle() && (CurrentVehicle.Model.IsBike || CurrentVehicle.Model.IsBicycle);

        // A seated ped is where its vehicle is; placing it anywhere takes it out of its seat.
        public override Vector3 Position
        {
            get { return IsInVehicle() ? CurrentVehicle.Position : position; }
            set
            {
                if (IsInVehicle())
                {
                    CurrentVehicle.Seats.Remove(VehicleSeat.Driver);
                    CurrentVehicle = null;
                }
                position = value;
            }
        }

        public bool IsInVehicle()
        {
            return CurrentVehicle != null;
        }

        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            Ped seated = vehicle.GetPedOnSeat(seat);
            if (seated != null)
                seated.Position = Vector3.Add(vehicle.Position, Turn(new Vector3(-2, 0, 0), vehicle.Heading));
            Position = Position; // out of any seat it had
            vehicle.Seats[seat] = this;
            CurrentVehicle = vehicle;
        }
    }

    public class Tasks
    {
        readonly Ped ped;

        internal Tasks(Ped ped)
        {
            this.ped = ped;
        }

        public void UseParachute()
        {
            ped.ParachuteState = 1;
            ped.Canopy = new Prop(World.HashKey("p_parachute1_sp_s")) { Position = ped.Position };
            World.Objects.Add(ped.Canopy);
        }

        public void PutAwayParachute()
        {
            ped.ParachuteState = -1;
            World.Objects.Remove(ped.Canopy);
            ped.Canopy = null;
        }

        public void PlayAnimation(string dictionary, string name, float speed, int duration, bool lastAnimation, int flags)
        {
            ped.Calls.Add("PlayAnimation " + dictionary + " " + name);
        }

        public void Jump()
        {
            ped.Calls.Add("Jump");
        }

        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            ped.Calls.Add("EnterVehicle " + vehicle.DisplayName + " " + seat);
        }
    }

    public class Vehicle : Entity
    {
        internal readonly Dictionary<VehicleSeat, Ped> Seats = new Dictionary<VehicleSeat, Ped>();
        readonly HashSet<VehicleDoor> openDoors = new HashSet<VehicleDoor>();

        public Vehicle(Model model)
        {
            Model = model;
            DisplayName = model.Kind.ToString().ToUpperInvariant();
            HasRoof = model.IsCar;
            RoofHeight = 1.5f;
            Width = 2;
            Length = 4.5f;
        }

        public Model Model { get; set; }
        public string DisplayName { get; set; }
        public bool HasRoof { get; set; }
        public bool IsConvertible { get; set; }
        public VehicleRoofState RoofState { get; set; }
        // Height of the roof above the vehicle's origin, and the footprint a ped can stand on.
        public float RoofHeight { get; set; }
        public float Width { get; set; }
        public float Length { get; set; }

        public float Speed => Velocity.Length();

        public bool IsSeatFree(VehicleSeat seat)
        {
            return GetPedOnSeat(seat) == null;
        }

        public Ped GetPedOnSeat(VehicleSeat seat)
        {
            Ped ped;
            Seats.TryGetValue(seat, out ped);
            return ped;
        }

        /// <summary>
        /// This stub ignores loose and instantly and only marks the door open. In the library they
        /// make the door swing free and open it at once.
        /// </summary>
        public void OpenDoor(VehicleDoor door, bool loose, bool instantly)
        {
            openDoors.Add(door);
        }

        public bool IsDoorOpen(VehicleDoor door)
        {
            return openDoors.Contains(door);
        }

        /// <summary>
        /// Here Explode only marks the vehicle dead, with no blast and nothing added to
        /// World.Explosions; in the game the vehicle blows up.
        /// </summary>
        public void Explode()
        {
            IsDead = true;
        }

        // A ped out of any seat stands on this vehicle when its feet are within the footprint,
        // from the roof to below 1.5 above it.
        internal bool Carries(Ped ped)
        {
            if (ped.IsInVehicle())
                return false;
            Vector3 local = Turn(Vector3.Add(ped.Position, Vector3.Multiply(Position, -1)), -Heading);
            float aboveRoof = local.Z - RoofHeight;
            return System.Math.Abs(local.X) <= Width / 2 && System.Math.Abs(local.Y) <= Length / 2 && aboveRoof >= 0 && aboveRoof < 1.5f;
        }
    }
}
