using GTA;
using GTA.Math;
using GTA.Native;

public class JC2
{
    bool canStealVeh = false;

    Vehicle vehOnFoot = null;

    // Called by JustCauseEject.stealVehicle through reflection, after it has set both fields:
    // a driver sitting there is put out, and the player takes the driver seat.
    void stealVeh()
    {
        if (!canStealVeh || vehOnFoot == null || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, vehOnFoot))
            return;
        if (!vehOnFoot.IsSeatFree(VehicleSeat.Driver))
        {
            Ped driver = vehOnFoot.GetPedOnSeat(VehicleSeat.Driver);
            driver.Position = new Vector3(driver.Position.X + driver.UpVector.X, driver.Position.Y + driver.UpVector.Y, driver.Position.Z + driver.UpVector.Z);
        }
        Game.Player.Character.SetIntoVehicle(vehOnFoot, VehicleSeat.Driver);
    }
}
