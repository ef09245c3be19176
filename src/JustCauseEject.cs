/*
 * Adds vehicle stunts to the game: ejecting from a moving vehicle with a parachute, rolling out of
 * a car, hopping onto a car roof, jumping between vehicles and stealing the vehicle underneath,
 * then blowing up the abandoned vehicle. OnKeyUp and the quick-tap check in JustCauseEject_Tick
 * start the moves. EjectPlayer, jumpOutOfCar and jumpToCar record the left-behind vehicle in
 * vehicleToExplode, clear vehicleExploded and snapshot its speed and vertical velocity. Eject_Tick
 * then watches that vehicle each tick and calls explodeVehicle. JustCauseEject_Tick also drives
 * parachute thrust, passes the parachute's velocity to the player, and builds the on-screen
 * prompts. GetBindings runs in the constructor, so the ini file must exist before the script
 * loads.
 */
using System;
using System.Globalization;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Windows.Forms;

public class JustCauseEject : Script
{
    /// <summary>
    /// Captured once in the constructor and used by every handler.
    /// </summary>
    Ped player;
    Keys keyEject = Keys.X;
    Keys keyExplode = Keys.E;
    Keys keyJumpOnCar = Keys.C;
    Keys keyJumpOut = Keys.T;

    /// <summary>
    /// Bare defaults; GetBindings overwrites these and the numeric settings below at construction.
    /// </summary>
    bool explodeOnStop = true; 
    bool explodeWithKey = true;

    bool explodeOnImpact = true;

    bool infiniteParachutes = true;

    bool parachuteThrusters = true;

    /// <summary>
    /// EjectPlayer applies this twice, once before and once after the parachute task starts, so the
    /// total lift is double this value.
    /// </summary>
    float upwardPushForce = 16f;

    /// <summary>
    /// Serves two purposes: the speed a vehicle must exceed before eject or jump-out is allowed,
    /// and the snapshot speed that impact detection needs to stay active.
    /// </summary>
    float minimumSpeed = 20;

    /// <summary>
    /// Centre-to-centre distance used both for the "jump to vehicle" prompt and for choosing a jump
    /// target.
    /// </summary>
    float distanceToJump = 5f;

    float parachuteBoost = 2.5f;

    /// <summary>
    /// Last velocity read from the open parachute prop; a zero vector means nothing is waiting to
    /// be handed to the player.
    /// </summary>
    Vector3 parachuteVelocity;

    Vehicle vehicleToExplode;

    /// <summary>
    /// Cached parachute prop for the upward nudge in Eject_Tick; EjectPlayer resets it to null so
    /// the next ejection looks it up again.
    /// </summary>
    Entity parachute;

    /// <summary>
    /// Set while jumpToCar runs its waits, so a second jump key press is ignored until the first
    /// jump finishes.
    /// </summary>
    bool isJumping = false;

    /// <summary>
    /// Tick count used only to throttle the thruster smoke to every 20th tick.
    /// </summary>
    int counter = 0;

    /// <summary>
    /// Time the exit control was pressed while in a vehicle; a release within 1000 ms counts as a
    /// tap.
    /// </summary>
    DateTime exitPressTime = new DateTime(0);

    /// <summary>
    /// True when the player ejected from a vehicle's roof; in that case the vehicle is only blown
    /// up once its driver seat is empty.
    /// </summary>
    bool isOnTop;

    /// <summary>
    /// Vehicle the player is believed to be standing on, set by the roof climb, by jumpToCar and by
    /// the scan in JustCauseEject_Tick; stealVehicle passes it on.
    /// </summary>
    Vehicle vehicleUnderPlayer = null;

    bool canStealVehicle = false;

    /// <summary>
    /// Speed and vertical velocity of vehicleToExplode on the previous check; Eject_Tick compares
    /// the current values against these to detect a crash.
    /// </summary>
    float vehicleSpeed;
    float vehicleZ;

    /// <summary>
    /// True means no upward nudge is pending; EjectPlayer clears it and Eject_Tick sets it again
    /// once the parachute rises fast enough.
    /// </summary>
    bool parachutePushed = true;

    /// <summary>
    /// Starts true so Eject_Tick ignores vehicleToExplode until a move arms it.
    /// </summary>
    bool vehicleExploded = true;

    /// <summary>
    /// Both tick handlers are attached to the same Tick event, so they run one after the other
    /// every frame and share the fields above.
    /// </summary>
    public JustCauseEject()
    {
        this.KeyUp += OnKeyUp;
        Tick += JustCauseEject_Tick;
        Tick += Eject_Tick;
        // Throws and stops the script if the ini file is missing or has fewer than twelve '='
        // entries.
        GetBindings();
        player = Game.Player.Character;
    }

    void JustCauseEject_Tick(object sender, EventArgs e)
    {
        // Jump moves switch ragdoll off; it is switched back on once the player is within 1.1
        // units of the ground.
        if (Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, Game.Player.Character) <= 1.1f)
        {
            Game.Player.Character.CanRagdoll = true;
        }
        if (Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 2)
        {
            // The parachute is found as the closest object with this model within 10 units of the
            // player, not through the ped itself.
            Entity prop = Function.Call<Entity>(Hash.GET_CLOSEST_OBJECT_OF_TYPE, player.Position.X, player.Position.Y, player.Position.Z, 10f, Function.Call<int>(Hash.GET_HASH_KEY, "p_parachute1_sp_s"), 0, 0, 1);
            if (Game.IsControlPressed(0, GTA.Control.Sprint) && parachuteThrusters)
            {
                // While sprint is held, two smoke puffs fire every 20 ticks, one at X offset +1
                // and one at X offset -1 on the prop.
                if (counter % 20== 0)
                {
                    Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "scr_familyscenem"); Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_familyscenem"); Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_ON_ENTITY, "scr_meth_pipe_smoke", prop, 1f, 0f, -1f, 0f, 0f, 0f, 3f, false, false, false);
                    Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "scr_familyscenem"); Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_familyscenem"); Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_ON_ENTITY, "scr_meth_pipe_smoke", prop, -1f, 0f, -1f, 0f, 0f, 0f, 3f, false, false, false);
                }
                Function.Call(Hash.SET_PED_PARACHUTE_TASK_THRUST, player, parachuteBoost);
            }
            else
            {
                // Resetting thrust to zero stops the boost from continuing after sprint is
                // released.
                Function.Call(Hash.SET_PED_PARACHUTE_TASK_THRUST, player, 0.0f);
            }
            parachuteVelocity = prop.Velocity;
        }
        if (Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 3 || Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 0)
        {
            // The velocity sampled while the parachute was open is applied once when the state
            // changes to 3 or 0, then zeroed so later ticks leave the player's motion alone.
            if (parachuteVelocity.Length() != 0)
            {
                player.Velocity = parachuteVelocity;
                parachuteVelocity = new Vector3(0, 0, 0);
            }
        }
        // High above the ground in state 3, a glide animation plays and the parachute is put away;
        // Script.Wait blocks this script's ticks for 500 ms meanwhile.
        if (Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 3 && Game.Player.Character.HeightAboveGround > 15)
        {
            player.Task.PlayAnimation("skydive@base", "fall_glide_to_free_idle", 1.5f, 500, true, 24);
            Script.Wait(500);
            player.Task.PutAwayParachute();
        }
        if (Game.IsControlJustPressed(0, GTA.Control.VehicleExit) && player.IsInVehicle())
            exitPressTime = DateTime.Now;
        // Press and release must both happen inside a vehicle. For example, pressing at t and
        // releasing at t+0.8 s triggers jumpOutOfCar, while a 1.2 s hold does nothing here.
        if (Game.IsControlJustReleased(0, GTA.Control.VehicleExit) && player.IsInVehicle())
        {
            if (DateTime.Now.Subtract(exitPressTime).TotalMilliseconds <= 1000)
                jumpOutOfCar();
        }
        // Prompts from the checks below are appended to this string and shown together for 10 ms
        // at the end of the tick.
        string display = "";
        // Offers a jump when the player rides a bike or stands on a vehicle and some other
        // vehicle, trains excluded, is closer than distanceToJump.
        if ((player.IsInVehicle() && player.IsOnBike) || Function.Call<bool>(Hash.IS_PED_ON_VEHICLE, player))
        {
            Vehicle[] allVehicles = World.GetAllVehicles();
            foreach (Vehicle vehicle in allVehicles)
            {
                if (player.IsOnBike && player.CurrentVehicle == vehicle) continue;
                if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, vehicle)) continue;
                if (vehicle.Model.IsTrain) continue;
                if (vehicle.Position.DistanceTo(player.Position) < distanceToJump)
                {
                    display = "Press \"" + keyJumpOnCar + "\" to jump to vehicle";
                }
            }
        }
        if (Function.Call<bool>(Hash.IS_PED_ON_VEHICLE, player))
        {
            // When standing on the remembered vehicle, an empty driver seat allows entering. An
            // occupied seat allows stealing only if the player is within 1 unit of the driver on
            // the ground plane, that is, roughly above them.
            if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, vehicleUnderPlayer))
            {
                if (vehicleUnderPlayer.IsSeatFree( VehicleSeat.Driver))
                {
                    if (display.Length == 0) display = "Press enter vehicle key to enter vehicle";
                    else display += "      Press enter vehicle key to enter vehicle";
                    canStealVehicle = true;
                }
                else
                {
                    Vector3 flatPlayerPosition = new Vector3(player.Position.X, player.Position.Y, 0.0f);
                    Ped pedOnSeat = vehicleUnderPlayer.GetPedOnSeat(VehicleSeat.Driver);
                    Vector3 flatDriverPosition = new Vector3(pedOnSeat.Position.X, pedOnSeat.Position.Y, 0.0f);
                    if (flatDriverPosition.DistanceTo(flatPlayerPosition) <= 1.0f)
                    {
                        if (display.Length == 0) display = "Press enter vehicle key to steal vehicle";
                        else display += "      Press enter vehicle key to steal vehicle";
                        canStealVehicle = true;
                    }
                    else
                        canStealVehicle = false;
                }
            }
            else
            {
                // Otherwise the first vehicle underfoot with a free driver seat is adopted.
                // Occupied vehicles are never adopted here, so stealing from a driver needs
                // vehicleUnderPlayer set by a jump or roof climb.
                canStealVehicle = false;
                Vehicle[] allVehicles = World.GetAllVehicles();
                foreach (Vehicle vehicle in allVehicles)
                {
                    if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, vehicle))
                    {
                        if (vehicle.IsSeatFree(VehicleSeat.Driver))
                        {
                            vehicleUnderPlayer = vehicle;
                            if (display.Length == 0) display = "Press enter vehicle key to enter vehicle";
                            else display += "      Press enter vehicle key to enter vehicle";
                            canStealVehicle = true;
                            break;
                        }
                    }
                }
            }
            // The same exit control that enters or steals here also drives the quick-tap check,
            // which only applies while inside a vehicle.
            if (Game.IsControlJustReleased(0, GTA.Control.VehicleExit))
            {
                if (canStealVehicle)
                {
                    stealVehicle();
                }
            }
        }
        else
        {
            canStealVehicle = false;
        }
        if (display.Length != 0) UI.ShowSubtitle(display, 10);
        counter++;
    }

    /// <summary>
    /// First nudges a fresh parachute upward, then checks whether the vehicle left behind should
    /// explode.
    /// </summary>
    void Eject_Tick(object sender, EventArgs e)
    {
        if ((Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 1 ||
            Function.Call<int>(Hash.GET_PED_PARACHUTE_STATE, player) == 2) &&
            !parachutePushed)
        {
            if (parachute == null)
            {
                parachute = Function.Call<Entity>(Hash.GET_CLOSEST_OBJECT_OF_TYPE, player.Position.X, player.Position.Y, player.Position.Z, 10f, Function.Call<int>(Hash.GET_HASH_KEY, "p_parachute1_sp_s"), 0, 0, 1);
            }
            // Each tick adds 10 to the prop's vertical velocity until it reaches at least 5. For
            // example, -8 becomes 2 on the first tick and 12 on the second, which marks the nudge
            // done.
            if (parachute != null && parachute.Velocity.Z < 5)
            {
                parachute.Velocity = Vector3.Add(parachute.Velocity, Vector3.Multiply(Vector3.WorldUp, 10f));
                if (parachute.Velocity.Z >= 5)
                    parachutePushed = true;
            }
        }
        // Roof ejections wait for an empty driver seat, so a vehicle is not blown up while its
        // driver is still aboard under the player.
        if (vehicleToExplode != null
            && (!isOnTop || vehicleToExplode.IsSeatFree(VehicleSeat.Driver))
            && !vehicleExploded)
        {
            // Speed below 10 counts as stopped.
            if ((Game.IsKeyPressed(keyExplode) && explodeWithKey) || (vehicleToExplode.Speed < 10 && explodeOnStop))
            {
                explodeVehicle(vehicleToExplode);
            }
            if (explodeOnImpact && !vehicleExploded)
            {
                // Impact checks run only while the last snapshot was above minimumSpeed. Once the
                // snapshot drops to or below it, it is never refreshed, so crash detection ends
                // for that vehicle.
                if (vehicleSpeed > minimumSpeed)
                {
                    // A drop of more than 10 between checks counts as a crash, for example 35 to
                    // 22; otherwise the snapshot advances.
                    if (vehicleSpeed - vehicleToExplode.Speed > 10) explodeVehicle(vehicleToExplode);
                    else vehicleSpeed = vehicleToExplode.Speed;
                    // A rise in vertical velocity of more than 2 also counts, for example -6 to -3
                    // when a falling vehicle lands.
                    if (vehicleZ - vehicleToExplode.Velocity.Z < -2) explodeVehicle(vehicleToExplode);
                    else vehicleZ = vehicleToExplode.Velocity.Z;
                }
            }
        }
    }

    /// <summary>
    /// Converts degrees to radians, for example 180 to π.
    /// </summary>
    double ToRadians(float angleInDegrees)
    {
        return angleInDegrees * Math.PI / 180.0;
    }

    /// <summary>
    /// Splits the whole file on '=' and takes the text after the nth '=' up to the next newline as
    /// the nth setting. The order of entries is therefore fixed, and any extra '=' shifts every
    /// later value. Key names must match Keys enum names, and numbers are read with the invariant
    /// culture, so the decimal separator is a dot.
    /// </summary>
    private void GetBindings()
    {
        string plainText = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"\JustCauseEject.ini");

        string[] rows = plainText.Split('=');

        keyEject = (Keys)Enum.Parse(typeof(Keys), rows[1].Split('\n')[0]);
        keyExplode = (Keys)Enum.Parse(typeof(Keys), rows[2].Split('\n')[0]);
        keyJumpOnCar = (Keys)Enum.Parse(typeof(Keys), rows[3].Split('\n')[0]);
        upwardPushForce = (float)Convert.ToDouble(rows[4].Split('\n')[0], CultureInfo.InvariantCulture);
        explodeOnStop = Convert.ToBoolean(rows[5].Split('\n')[0]);
        explodeWithKey = Convert.ToBoolean(rows[6].Split('\n')[0]);
        explodeOnImpact = Convert.ToBoolean(rows[7].Split('\n')[0]);
        minimumSpeed = (float)Convert.ToDouble(rows[8].Split('\n')[0], CultureInfo.InvariantCulture);
        distanceToJump = (float)Convert.ToDouble(rows[9].Split('\n')[0], CultureInfo.InvariantCulture);
        parachuteBoost = (float)Convert.ToDouble(rows[10].Split('\n')[0], CultureInfo.InvariantCulture);
        infiniteParachutes = Convert.ToBoolean(rows[11].Split('\n')[0]);
        parachuteThrusters = Convert.ToBoolean(rows[12].Split('\n')[0]);
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Key releases are ignored while the pause menu is open.
        if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE))
            return;
        if (e.KeyCode == keyEject)
        {
            // Each branch of the model checks below calls EjectPlayer with isOnTop false, so any
            // vehicle faster than minimumSpeed is ejected from inside.
            if (player.IsInVehicle() && player.CurrentVehicle.Speed > minimumSpeed)
            {
                Vehicle vehicle = player.CurrentVehicle;
                String model = vehicle.DisplayName;
                if (vehicle.IsConvertible)
                {
                    EjectPlayer(vehicle, false);
                }
                else if (model == "DUSTER" || model == "BESRA" || model == "HYDRA" || model == "LAZER" || model == "STUNT")
                {
                    EjectPlayer(vehicle, false);
                }
                else if (!vehicle.HasRoof)
                {
                    EjectPlayer(vehicle, false);
                }
                else if (!vehicle.Model.IsBike && !vehicle.Model.IsBicycle && !vehicle.Model.IsQuadbike)
                {
                    EjectPlayer(vehicle, false);
                }
                else
                {
                    EjectPlayer(vehicle, false);
                }
            }
            else if (Function.Call<bool>(Hash.IS_PED_ON_VEHICLE, player))
            {
                // When riding on a roof, the first vehicle found under the player is used; the
                // ejection is flagged isOnTop so the driver keeps the vehicle until their seat is
                // empty.
                Vehicle vehicle = null;
                Vehicle[] allVehicles = World.GetAllVehicles();
                foreach (Vehicle veh in allVehicles)
                {
                    if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, veh))
                    {
                        vehicle = veh;
                        break;
                    }
                }
                if (vehicle.Speed > minimumSpeed)
                    EjectPlayer(vehicle, true);
            }
        }
        else if (e.KeyCode == keyJumpOnCar)
        {
            if (!isJumping)
            {
                // Climbing onto the roof of a car, boat or plane: the player is raised by the
                // vehicle's height plus 1.1 units and given the vehicle's velocity so they stay on
                // it, with a small downward force to settle.
                if (player.IsInVehicle() && (player.CurrentVehicle.Model.IsCar || player.CurrentVehicle.Model.IsBoat || player.CurrentVehicle.Model.IsPlane))
                {
                    Vehicle vehicle = player.CurrentVehicle;
                    float groundH = Function.Call<float>(Hash.GET_ENTITY_HEIGHT, vehicle, player.Position.X, player.Position.Y, player.Position.Z, true, false);
                    player.Position = new Vector3(player.Position.X, player.Position.Y, player.Position.Z + groundH + 1.1f);
                    player.CanRagdoll = false;
                    player.Velocity = new Vector3(vehicle.Velocity.X, vehicle.Velocity.Y, vehicle.Velocity.Z);
                    player.ApplyForceRelative(new Vector3(0, 0, -2));
                    vehicleUnderPlayer = vehicle;
                }
                else if (Function.Call<bool>(Hash.IS_PED_ON_VEHICLE, player) || (player.IsInVehicle() && player.IsOnBike))
                {
                    // Picks the nearest other vehicle between 0.5 units and distanceToJump away; a
                    // minimumDistance of 0 means none has been chosen yet. For example, with
                    // candidates at 4 and 3 units and a limit of 5, the one at 3 is chosen.
                    float minimumDistance = 0f;
                    Vehicle aimVehicle = null;
                    Vehicle[] allVehicles = World.GetAllVehicles();
                    foreach (Vehicle vehicle in allVehicles)
                    {
                        if (player.CurrentVehicle == vehicle) continue;
                        if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, vehicle)) continue;
                        if (vehicle.Position.DistanceTo(player.Position) < 0.5) continue;
                        if (vehicle.Position.DistanceTo(player.Position) > distanceToJump) continue;
                        if (minimumDistance != 0f && vehicle.Position.DistanceTo(player.Position) > minimumDistance) continue;
                        minimumDistance = vehicle.Position.DistanceTo(player.Position);
                        aimVehicle = vehicle;
                    }
                    if (aimVehicle != null)
                        jumpToCar(aimVehicle);
                }
            }
        }
    }

    /// <summary>
    /// Works entirely through reflection on member names. If canStealVeh, vehOnFoot or stealVeh
    /// cannot be found, GetField or GetMethod returns null and the following call throws.
    /// </summary>
    void stealVehicle()
    {
        JC2 jc2 = new JC2();
        jc2.GetType().GetField("canStealVeh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(jc2, true);
        jc2.GetType().GetField("vehOnFoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(jc2, vehicleUnderPlayer);
        jc2.GetType().GetMethod("stealVeh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(jc2, new object[] { });
    }

    void jumpOutOfCar()
    {
        // Runs on a quick tap of exit. Aircraft, trains and boats are skipped, and a car's
        // front-left door is opened first.
        if (player.IsInVehicle() && player.CurrentVehicle.Speed > minimumSpeed)
        {
            Vehicle vehicle = player.CurrentVehicle;
            if (vehicle.Model.IsPlane || vehicle.Model.IsTrain || vehicle.Model.IsHelicopter || vehicle.Model.IsBoat) return;
            if (vehicle.Model.IsCar) vehicle.OpenDoor(VehicleDoor.FrontLeftDoor, false, false);
            player.CanRagdoll = false;
            Script.Wait(250);
            // The player faces 90 degrees from the vehicle's yaw. For a level vehicle at yaw 0,
            // RotationToDirection gives (-1, 0, 0), so the player is moved 2.5 units along -X and
            // given a velocity of 2 along it.
            player.Rotation = new Vector3(vehicle.Rotation.X, vehicle.Rotation.Y, vehicle.Rotation.Z + 90);
            Vector3 direction = RotationToDirection(player.Rotation);
            player.Position = new Vector3(player.Position.X + 2.5f * direction.X, player.Position.Y + 2.5f * direction.Y, player.Position.Z);
            player.Task.PlayAnimation("skydive@parachute@", "land_roll", 3.0f, 500, true, 24);
            player.Velocity = new Vector3(2 * direction.X, 2 * direction.Y, 0.1f);
            player.CanRagdoll = true;
            // Arms Eject_Tick for the car just left, as a from-inside exit.
            vehicleToExplode = vehicle;
            vehicleExploded = false;
            isOnTop = false;
            vehicleSpeed = vehicle.Speed;
            vehicleZ = vehicle.Velocity.Z;
        }
    }
    /// <summary>
    /// Launches the player at the target with a force proportional to the gap. Bike-type targets
    /// take the driver seat directly, and other targets are landed on the roof. The vehicle the
    /// player left is then armed for explosion.
    /// </summary>
    void jumpToCar(Vehicle vehicle)
    {
        isJumping = true;
        Vehicle vePlayer = null;
        if (player.IsInVehicle() && player.IsOnBike)
        {
            vePlayer = player.CurrentVehicle;
            player.Position = new Vector3(player.Position.X + player.UpVector.X, player.Position.Y + player.UpVector.Y, player.Position.Z + player.UpVector.Z);
            Script.Wait(20);
        }
        else
        {
            Vehicle[] allVehicles = World.GetAllVehicles();
            // The last vehicle found under the player becomes the vehicle left behind.
            foreach (Vehicle veh in allVehicles)
            {
                if (Function.Call<bool>(Hash.IS_PED_ON_SPECIFIC_VEHICLE, player, veh))
                    vePlayer = veh;
            }
        }
        player.Velocity = new Vector3(vehicle.Velocity.X, vehicle.Velocity.Y, vehicle.Velocity.Z);
        // Vertical force aims 2 units above the target's origin, with a floor of 2 before scaling.
        // For example, for a target 4 units away along X at the same height, the force is (12, 0,
        // 6).
        float diffZ = vehicle.Position.Z + 2 - player.Position.Z;
        if (diffZ < 2)
            diffZ = 2;
        diffZ *= 3;
        float diffX = 3 * (vehicle.Position.X - player.Position.X);
        float diffY = 3 * (vehicle.Position.Y - player.Position.Y);
        // This heading makes RotationToDirection point along the horizontal gap, so the jump
        // animation faces the target.
        player.Heading = (float)- Math.Atan2((vehicle.Position.X - player.Position.X),(vehicle.Position.Y - player.Position.Y)) * 180 / (float)Math.PI;
        player.ApplyForce(new Vector3(diffX, diffY, diffZ));
        player.Task.Jump();
        Script.Wait(500);
        if (vehicle.Model.IsQuadbike || vehicle.Model.IsBicycle || vehicle.Model.IsBike)
        {
            // An existing rider is lifted off, pushed back and told to re-enter, freeing the seat
            // for the player.
            if (!vehicle.IsSeatFree(VehicleSeat.Driver))
            {
                Ped pedDriver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
                pedDriver.Position = new Vector3(pedDriver.Position.X + pedDriver.UpVector.X, pedDriver.Position.Y + pedDriver.UpVector.Y, pedDriver.Position.Z + pedDriver.UpVector.Z);
                pedDriver.ApplyForceRelative(new Vector3(0f, -0.5f, 0f));
                pedDriver.Task.EnterVehicle(vehicle, VehicleSeat.Driver);
            }
            player.SetIntoVehicle(vehicle, VehicleSeat.Driver);
            isJumping = false;
        }
        else
        {
            float groundH = Function.Call<float>(Hash.GET_ENTITY_HEIGHT, vehicle, vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z, true, false);
            player.Position = new Vector3(vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z + groundH + .5f);
            player.Velocity = new Vector3(vehicle.Velocity.X, vehicle.Velocity.Y, vehicle.Velocity.Z);
            player.CanRagdoll = false;
            player.ApplyForce(new Vector3(0f, 0f, -2f));
            Script.Wait(500);
            // Up to five retries, 300 ms apart, put the player back on the roof if they slid off,
            // stopping early once the player is on a vehicle or the target no longer exists.
            for (int i = 0; i < 5; i++)
            {
                if (!Function.Call<bool>(Hash.IS_PED_ON_VEHICLE, player) && vehicle != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, vehicle))
                {
                    player.Position = new Vector3(vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z + groundH + .5f);
                    player.Velocity = new Vector3(vehicle.Velocity.X, vehicle.Velocity.Y, vehicle.Velocity.Z);
                    player.CanRagdoll = false;
                    player.ApplyForce(new Vector3(0f, 0f, -2f));
                    Script.Wait(300);
                }
                else break;
            }      
        }
        isJumping = false;
        vehicleToExplode = vePlayer;
        vehicleExploded = false;
        isOnTop = false;
        vehicleSpeed = vePlayer.Speed;
        vehicleZ = vePlayer.Velocity.Z;
        if (vehicle != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, vehicle)) vehicleUnderPlayer = vehicle;
    }

    /// <summary>
    /// Lifts the player 3 units, opens the parachute and pushes upward. It then arms vehicle
    /// watching and the parachute nudge in Eject_Tick.
    /// </summary>
    private void EjectPlayer(Vehicle vehicle, bool isOnTop)
    {
        float pushX;
        float groundBelowVehicle;
        // The door is opened only for an inside exit from a vehicle with a closed roof.
        if ((vehicle.IsConvertible && vehicle.RoofState != VehicleRoofState.Opened ||
            vehicle.HasRoof) && vehicle != null && !isOnTop)
        {
            vehicle.OpenDoor(VehicleDoor.FrontLeftDoor, false, true);
        }
        Script.Wait(50);
        pushX = 0.5f * vehicle.Speed;
        if (pushX > 20)
            pushX = 20;
        groundBelowVehicle = Function.Call<float>(Hash.GET_ENTITY_HEIGHT, vehicle, vehicle.Position.X, vehicle.Position.Y, vehicle.Position.Z, true, false);
        player.Position = new Vector3(player.Position.X, player.Position.Y, player.Position.Z + 3);
        // The prompt appears under the same condition Eject_Tick uses to allow an explosion.
        if ((!isOnTop || vehicle.IsSeatFree( VehicleSeat.Driver)) && explodeWithKey)
            UI.ShowSubtitle("Press \"" + keyExplode + "\" to explode vehicle.", 3000);
        // Proof flags are set only around the parachute task and then cleared to all false.
        Function.Call(Hash.SET_ENTITY_PROOFS, player, false, true, true, false, false, false, false, false);
        player.CanRagdoll = true;
        player.ApplyForceRelative(new Vector3(0, 0, upwardPushForce));
        player.Task.UseParachute();
        Function.Call(Hash.SET_ENTITY_PROOFS, player, false, false, false, false, false, false, false, false);
        // Targets the player's own position, so the task starts the parachute in place.
        Function.Call(Hash.TASK_PARACHUTE_TO_TARGET, player, player.Position.X, player.Position.Y, player.Position.Z);
        player.ApplyForceRelative(new Vector3(0, 0, upwardPushForce));
        vehicleToExplode = vehicle;
        vehicleExploded = false;
        this.isOnTop = isOnTop;
        // Clearing the cached prop and the pushed flag makes Eject_Tick find the new parachute and
        // nudge it up.
        parachute = null;
        parachutePushed = false;
        vehicleSpeed = vehicle.Speed;
        vehicleZ = vehicle.Velocity.Z;
    }

    /// <summary>
    /// Adds a separate explosion at the vehicle's position as well as exploding the vehicle itself.
    /// It then clears the explode prompt and marks the vehicle done so Eject_Tick stops watching.
    /// </summary>
    void explodeVehicle(Vehicle vehicle)
    {
        World.AddExplosion(vehicle.Position, ExplosionType.Blimp, 200f, 1);
        vehicle.Explode();
        UI.ShowSubtitle("");
        vehicleExploded = true;
    }

    /// <summary>
    /// Turns a rotation in degrees into a unit direction using pitch X and yaw Z; roll is ignored.
    /// For example, (0,0,0) gives (0,1,0), yaw 90 gives (-1,0,0), and pitch 90 gives about (0,0,1).
    /// </summary>
    public static Vector3 RotationToDirection(Vector3 rot)
    {
        var z = rot.Z * Math.PI / 180.0;
        var x = rot.X * Math.PI / 180.0;
        var num = Math.Abs(Math.Cos(x));
        Vector3 result;
        result.X = (float)(-Math.Sin(z) * num);
        result.Y = (float)(Math.Cos(z) * num);
        result.Z = (float)Math.Sin(x);
        return result;
    }
}
