// Stand-in for the game and its script host: the GTA types that src/ calls, acting on a small
// world in memory (player, peds, vehicles, objects, blips, clock, flat map). Not the real API.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GTA.@base
{
    public abstract class HandleObject { }
}

namespace GTA
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float DistanceTo(Vector3 o) { return (this - o).Length(); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
        public override string ToString() { return X.ToString("0.0") + ", " + Y.ToString("0.0") + ", " + Z.ToString("0.0"); }
    }

    public class Model
    {
        public readonly string Name;
        public Model(string name) { Name = name ?? ""; }
        public Model(int hash) { Name = Sim.ModelNames.TryGetValue(hash, out var n) ? n : hash.ToString(); }
        public bool isValid { get { return Name.Length > 0; } }
        /// <summary>
        /// Guessed from the name alone, as any non-empty name without an underscore, so M_Y_COP is
        /// no car here; the game asks whether the model is a vehicle.
        /// </summary>
        public bool isCar { get { return Name.Length > 0 && !Name.Contains("_"); } }
        /// <summary>
        /// A string hash of the upper-cased name that also records the name, so Model(int) can turn
        /// it back; it will not match the game's own hash for the same model name.
        /// </summary>
        public int Hash { get { int h = 17; foreach (char c in Name.ToUpperInvariant()) h = h * 31 + c; Sim.ModelNames[h] = Name; return h; } }
        public override bool Equals(object o) { return o is Model m && m.Hash == Hash; }
        public override int GetHashCode() { return Hash; }
        public override string ToString() { return Name; }
        public static implicit operator Model(string name) { return new Model(name); }
    }

    public enum PedType { Player, CivMale, CivFemale, Cop, Gang, Medic }
    public enum RelationshipGroup { Player, Civillian_Male, Cop, Gang }
    public enum VehicleSeat { None = -3, AnyPassengerSeat = -2, Driver = -1, RightFront = 0, LeftRear = 1, RightRear = 2 }
    public enum Bone { RightHand }
    public enum ShootMode { RapidFire, FollowThroughMelee }
    public enum GameKey { Aim }
    public enum GameEpisode { GTAIV, TLAD, TBOGT }
    public enum IntegerStatistic { MISSIONS_PASSED }
    public enum FontScaling { FontSize, ScreenUnits, Pixel }
    public enum BlipType { Vehicle = 1, Ped, Object, Coordinate, Contact, Pickup, Unknown, PickupObject }
    public enum BlipColor { Orange, Red, Green, Cyan, White, Yellow, DarkTurquoise, Grey, Blue }
    public enum BlipIcon
    {
        Misc_Destination, Misc_Waypoint, Weapon_Pills, Weapon_Photo, Weapon_Microphone, Weapon_GunCrazy, Weapon_Fighting, Weapon_BaseballBat,
        Venue_ClothesStore, Venue_Bowling, Strobe_LocoSyndicate, Store_Ammunation, Shops_CarWash, Shop_Worker, Shop_CarMod, Service_Spray,
        Food_Restaurant, Food_CluckinBell, Food_BurgerShot, Building_VehicleGarage, Building_StripClub, Building_Safehouse,
        Building_PoliceStation, Building_PoliceLockup, Building_InternetCafe, Building_Helicopter, Building_Drill, Building_Barber
    }
    public enum Weapon
    {
        Unarmed = 0, Melee_BaseballBat = 1, Melee_PoolCue = 2, Melee_Knife = 3, Thrown_Grenade = 4, Thrown_Molotov = 5, Misc_Rocket = 6,
        Handgun_Glock = 7, Handgun_DesertEagle = 9, Shotgun_Basic = 10, Shotgun_Baretta = 11, SMG_Uzi = 12, SMG_MP5 = 13,
        Rifle_AK47 = 14, Rifle_M4 = 15, SniperRifle_Basic = 16, SniperRifle_M40A1 = 17, Heavy_RocketLauncher = 18,
        Episodic_2 = 22, Episodic_9 = 29, Episodic_10 = 30, Episodic_11 = 31, Episodic_12 = 32, Episodic_13 = 33, Episodic_14 = 34, Episodic_15 = 35,
        Misc_Explosion = 50, Misc_Fall = 51, Misc_RammedByCar = 52, Misc_RunOverByCar = 53
    }

    public struct ColorIndex
    {
        public int Index;
        public ColorIndex(int i) { Index = i; }
    }

    public class Font
    {
        public string Name; public float Height;
        public Font(string name, float height, FontScaling scaling) { Name = name; Height = height; }
    }

    public class AnimationSet
    {
        public readonly string Name;
        public AnimationSet(string name) { Name = name; }
    }

    public abstract class Entity : @base.HandleObject
    {
        internal bool alive = true, held = true;   // held: made by a script and not let go, which clear-area calls leave alone
        public readonly int Handle = ++Sim.NextHandle;
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
        public bool Visible { get; set; } = true;
        public Model Model { get; protected set; }
        public bool Exists() { return alive; }
        public virtual void Delete() { alive = false; DropBlips(); }
        internal void DropBlips() { foreach (Blip b in Sim.Blips.Where(b => b.Owner == this).ToList()) b.Delete(); }
        public void NoLongerNeeded() { held = false; }
        public Blip AttachBlip() { return Blip.Add(Position, this); }
        public override bool Equals(object o) { return o is Entity e && e.Handle == Handle; }
        public override int GetHashCode() { return Handle; }
        public static bool operator ==(Entity a, Entity b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(Entity a, Entity b) { return !(a == b); }
    }

    public class Ped : Entity
    {
        public int Health = 100, MaxHealth = 100, Armor;
        public PedType PedType;
        public RelationshipGroup RelationshipGroup;
        public readonly WeaponCollection Weapons;
        public readonly Tasks Task;
        public readonly PedAnimation Animation = new PedAnimation();
        internal Vehicle vehicle;
        internal readonly HashSet<int> damagedBy = new HashSet<int>();
        internal readonly HashSet<Weapon> damagedWith = new HashSet<Weapon>();
        internal readonly Dictionary<int, int[]> clothes = new Dictionary<int, int[]>();
        internal readonly Dictionary<int, int> props = new Dictionary<int, int>();
        internal Vector3 goal; internal float goalSpeed; internal Entity follow;

        public Ped(Model model, Vector3 pos)
        {
            Model = model; Position = pos; Weapons = new WeaponCollection(this); Task = new Tasks(this);
            string n = model.Name.ToUpperInvariant();
            PedType = n.Contains("COP") || n.Contains("SWAT") || n.Contains("FBI") || n.Contains("NOOSE") ? PedType.Cop
                : n.StartsWith("M_Y_G") || n.StartsWith("M_M_G") ? PedType.Gang : n.StartsWith("F_") ? PedType.CivFemale : PedType.CivMale;
            RelationshipGroup = PedType == PedType.Cop ? RelationshipGroup.Cop : PedType == PedType.Gang ? RelationshipGroup.Gang : RelationshipGroup.Civillian_Male;
        }
        public Vehicle CurrentVehicle { get { return vehicle != null && vehicle.alive ? vehicle : null; } }
        public bool isInVehicle() { return CurrentVehicle != null; }
        public bool isInjured { get { return Health <= 0; } }
        public bool isAlive { get { return Health > 0; } }
        /// <summary>
        /// Always false in this stub, unlike the game, where a knocked-down ped is ragdolled.
        /// </summary>
        public bool isRagdoll { get { return false; } }
        /// <summary>
        /// Derived from the move task, not physics: aimed at the goal with length goalSpeed (goal
        /// 10 m away at speed 5 gives 5 m/s), less inside the last metre, zero without a task.
        /// </summary>
        public Vector3 Velocity { get { return goalSpeed > 0 ? (goal - Position) * (goalSpeed / Math.Max(1f, (goal - Position).Length())) : Vector3.Zero; } }
        public void Die() { Health = 0; Task.ClearAll(); }
        public bool HasBeenDamagedBy(Weapon w) { return damagedWith.Contains(w); }
        public bool HasBeenDamagedBy(Vehicle v) { return damagedBy.Contains(v.Handle); }
        /// <summary>
        /// Does nothing here, unlike the game, which makes the ped a mission character; entities
        /// made in this stub start held anyway.
        /// </summary>
        public void BecomeMissionCharacter() { }
        public void WarpIntoVehicle(Vehicle v, VehicleSeat seat) { v.Seat(this, seat); }
        internal void Hurt(Ped by, Weapon w, int amount)
        {
            Health = Math.Max(0, Health - amount);
            if (by != null) damagedBy.Add(by.Handle);
            damagedWith.Add(w);
            if (Health == 0) Task.ClearAll();
        }
        public override void Delete() { if (vehicle != null) vehicle.Unseat(this); base.Delete(); }
    }

    public class PedAnimation
    {
        internal string playing;
        /// <summary>
        /// The speed is ignored and no clip ever ends, so isPlaying stays true until another Play,
        /// unlike the game.
        /// </summary>
        public void Play(AnimationSet set, string clip, float speed) { playing = set.Name + "/" + clip; }
        public bool isPlaying(AnimationSet set, string clip) { return playing == set.Name + "/" + clip; }
    }

    public class Vehicle : Entity
    {
        public int Health = 1000;
        public float Speed { get; set; }
        public bool isRequiredForMission { get; set; }
        public bool CanTiresBurst { get; set; } = true;
        public ColorIndex Color { get; set; }
        internal readonly Dictionary<VehicleSeat, Ped> seats = new Dictionary<VehicleSeat, Ped>();
        internal Vector3 goal; internal float goalSpeed; internal Entity follow;
        public Vehicle(Model model, Vector3 pos) { Model = model; Position = pos; }
        /// <summary>
        /// Seats come from a short list of bike names (1) or else 3, not from the model as in the
        /// game.
        /// </summary>
        public int PassengerSeats { get { return Model.Name.Length > 0 && LooksLikeBike(Model.Name) ? 1 : 3; } }
        static bool LooksLikeBike(string m) { string n = m.ToLowerInvariant(); return n == "faggio" || n == "pcj600" || n == "sanchez" || n == "nrg900" || n == "bobber" || n == "hellfury" || n == "freeway" || n == "vader"; }
        public Ped GetPedOnSeat(VehicleSeat seat) { return seats.TryGetValue(seat, out Ped p) && p.alive ? p : null; }
        public bool isSeatFree(VehicleSeat seat) { return GetPedOnSeat(seat) == null; }
        public void PlaceOnGroundProperly() { Position = new Vector3(Position.X, Position.Y, Map.GroundZ); }
        /// <summary>
        /// Only this car and the peds seated in it are harmed; unlike a game explosion, nothing
        /// nearby is hurt.
        /// </summary>
        public void Explode() { Health = 0; foreach (Ped p in seats.Values.ToList()) p.Hurt(null, Weapon.Misc_Explosion, 1000); }
        internal void Seat(Ped p, VehicleSeat seat)
        {
            if (p.vehicle != null) p.vehicle.Unseat(p);
            if (seat == VehicleSeat.AnyPassengerSeat) seat = new[] { VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear }.FirstOrDefault(isSeatFree);
            Ped old = GetPedOnSeat(seat); if (old != null) Unseat(old);
            seats[seat] = p; p.vehicle = this; p.Position = Position; p.goalSpeed = 0;
        }
        internal void Unseat(Ped p)
        {
            foreach (var kv in seats.Where(kv => kv.Value == p).ToList()) { seats.Remove(kv.Key); if (kv.Key == VehicleSeat.Driver) goalSpeed = Speed = 0; }
            if (p.vehicle == this) { p.vehicle = null; p.Position = Position + new Vector3(2f, 0, 0); }
        }
        public override void Delete() { foreach (Ped p in seats.Values.ToList()) Unseat(p); base.Delete(); }
    }

    public class Object : Entity
    {
        public bool FreezePosition { get; set; }
        internal Ped attachedTo;
        public Object(Model model, Vector3 pos) { Model = model; Position = pos; }
        /// <summary>
        /// Bone and rotation are ignored, and the offset holds only until the next frame, when
        /// Sim.Step puts the object at the ped's own position.
        /// </summary>
        public void AttachToPed(Ped p, Bone bone, Vector3 offset, Vector3 rotation) { attachedTo = p; Position = p.Position + offset; }
    }

    public class WeaponSlot
    {
        readonly Ped owner; public readonly Weapon Type;
        internal WeaponSlot(Ped owner, Weapon type) { this.owner = owner; Type = type; }
        public int Ammo
        {
            get { return owner.Weapons.ammo.TryGetValue(Type, out int a) ? a : 0; }
            set { owner.Weapons.ammo[Type] = Math.Max(0, value); }
        }
        public bool isPresent { get { return Type == Weapon.Unarmed || owner.Weapons.ammo.ContainsKey(Type); } }
        public void Select() { if (isPresent) owner.Weapons.current = Type; }
        public void Remove() { owner.Weapons.ammo.Remove(Type); if (owner.Weapons.current == Type) owner.Weapons.current = Weapon.Unarmed; }
    }

    public class WeaponCollection
    {
        readonly Ped owner;
        internal readonly Dictionary<Weapon, int> ammo = new Dictionary<Weapon, int>();
        internal Weapon current = Weapon.Unarmed;
        internal WeaponCollection(Ped owner) { this.owner = owner; }
        public Weapon CurrentType { get { return current; } }
        public WeaponSlot Current { get { return FromType(current); } }
        public WeaponSlot FromType(Weapon w) { return new WeaponSlot(owner, w); }
        public void Select(Weapon w) { FromType(w).Select(); }
        public void RemoveAll() { ammo.Clear(); current = Weapon.Unarmed; }
        public WeaponSlot BaseballBat { get { return FromType(Weapon.Melee_BaseballBat); } }
        public WeaponSlot Knife { get { return FromType(Weapon.Melee_Knife); } }
        public WeaponSlot Grenades { get { return FromType(Weapon.Thrown_Grenade); } }
        public WeaponSlot MolotovCocktails { get { return FromType(Weapon.Thrown_Molotov); } }
        public WeaponSlot Glock { get { return FromType(Weapon.Handgun_Glock); } }
        public WeaponSlot DesertEagle { get { return FromType(Weapon.Handgun_DesertEagle); } }
        public WeaponSlot BasicShotgun { get { return FromType(Weapon.Shotgun_Basic); } }
        public WeaponSlot BarettaShotgun { get { return FromType(Weapon.Shotgun_Baretta); } }
        public WeaponSlot Uzi { get { return FromType(Weapon.SMG_Uzi); } }
        public WeaponSlot MP5 { get { return FromType(Weapon.SMG_MP5); } }
        public WeaponSlot AssaultRifle_AK47 { get { return FromType(Weapon.Rifle_AK47); } }
        public WeaponSlot AssaultRifle_M4 { get { return FromType(Weapon.Rifle_M4); } }
        public WeaponSlot BasicSniperRifle { get { return FromType(Weapon.SniperRifle_Basic); } }
        public WeaponSlot SniperRifle_M40A1 { get { return FromType(Weapon.SniperRifle_M40A1); } }
        public WeaponSlot RocketLauncher { get { return FromType(Weapon.Heavy_RocketLauncher); } }
    }

    // Tasks that move a ped move it over the next frames (Sim.Step); the rest are recorded.
    public class Tasks
    {
        readonly Ped p;
        internal string Last = "";
        internal Tasks(Ped p) { this.p = p; }
        void Walk(Vector3 to, Entity follow) { Last = "GoTo"; p.goal = to; p.follow = follow; p.goalSpeed = 5f; }
        void Drive(Vehicle v, Vector3 to, Entity follow, float speed)
        {
            Last = "DriveTo"; if (p.vehicle != v) v.Seat(p, VehicleSeat.Driver);
            v.goal = to; v.follow = follow; v.goalSpeed = Math.Max(5f, speed * 0.45f);
        }
        public void GoTo(Vector3 to) { Walk(to, null); }
        public void GoTo(Ped target) { Walk(target.Position, target); }
        /// <summary>
        /// obeyTraffic and allowOffroad are ignored: the car goes in a straight line at speed times
        /// 0.45, at least 5, so 20 gives 9 and 8 gives 5.
        /// </summary>
        public void DriveTo(Vehicle v, Vector3 to, float speed, bool obeyTraffic, bool allowOffroad) { Drive(v, to, null, speed); }
        public void DriveTo(Vehicle v, Ped target, float speed, bool obeyTraffic, bool allowOffroad) { Drive(v, target.Position, target, speed); }
        public void DriveTo(Vehicle v, Vehicle target, float speed, bool obeyTraffic, bool allowOffroad) { Drive(v, target.Position, target, speed); }
        public void CruiseWithVehicle(Vehicle v, float speed, bool obeyTraffic)
        {
            // Drives once to a random street point up to 300 m off on each axis and stops there,
            // unlike the game, where the car keeps cruising.
            Drive(v, Map.Street(v.Position + new Vector3((float)(Sim.Rng.NextDouble() - 0.5) * 600f, (float)(Sim.Rng.NextDouble() - 0.5) * 600f, 0)), null, speed);
            Last = "Cruise";
        }
        public void EnterVehicle(Vehicle v, VehicleSeat seat) { Last = "EnterVehicle"; v.Seat(p, seat); }
        public void LeaveVehicle() { Last = "LeaveVehicle"; if (p.vehicle != null) p.vehicle.Unseat(p); }
        public void LeaveVehicle(Vehicle v, bool closeDoor) { Last = "LeaveVehicle"; if (v != null) v.Unseat(p); }
        public void ClearAll() { Last = ""; p.goalSpeed = 0; p.follow = null; }
        public void ClearAllImmediately() { ClearAll(); }
        /// <summary>
        /// This and ShootAt, TurnTo and AimAt only record the task name; unlike the game, the ped
        /// neither fights, shoots nor turns.
        /// </summary>
        public void FightAgainst(Ped target) { Last = "Fight"; }
        /// <summary>
        /// Only stops the ped's walk; ms is ignored and no animation plays.
        /// </summary>
        public void HandsUp(int ms) { Last = "HandsUp"; p.goalSpeed = 0; }
        public void ShootAt(Ped target, ShootMode mode, int ms) { Last = "ShootAt"; }
        public void TurnTo(Ped target) { Last = "TurnTo"; }
        public void AimAt(Ped target, int ms) { Last = "AimAt"; }
    }

    public class Group
    {
        internal readonly List<Ped> members = new List<Ped>();
        public void AddMember(Ped p) { if (!members.Contains(p)) members.Add(p); }
        public void RemoveMember(Ped p) { members.Remove(p); }
        public bool isMember(Ped p) { return members.Contains(p); }
    }

    public class Player
    {
        public readonly Ped Character;
        public int Money { get; set; }
        public int WantedLevel { get; set; }
        public readonly Group Group = new Group();
        /// <summary>
        /// Always false in this stub, unlike the game.
        /// </summary>
        public bool isOnMission { get { return false; } }
        internal Ped aimingAt;
        internal Player(Ped ped) { Character = ped; }
    }

    public class Blip
    {
        internal bool alive = true;
        internal Entity Owner;
        Vector3 pos;
        public BlipColor Color { get; set; }
        public float Scale { get; set; } = 1f;
        public bool RouteActive { get; set; }
        public BlipIcon Icon { get; set; } = BlipIcon.Misc_Destination;
        public string Name { get; set; } = "";
        public BlipType Type { get; internal set; }
        public Vector3 Position { get { return Owner != null ? Owner.Position : pos; } set { pos = value; } }
        internal static Blip Add(Vector3 at, Entity owner)
        {
            Blip b = new Blip { pos = at, Owner = owner, Type = owner is Ped ? BlipType.Ped : owner is Vehicle ? BlipType.Vehicle : owner is Object ? BlipType.Object : BlipType.Coordinate };
            Sim.Blips.Add(b); return b;
        }
        public static Blip AddBlip(Vector3 at) { return Add(at, null); }
        public static Blip[] GetAllBlipsOfType(BlipType t) { return Sim.Blips.Where(b => b.alive && b.Type == t).ToArray(); }
        public bool Exists() { return alive; }
        public void Delete() { alive = false; Sim.Blips.Remove(this); }
        internal void Setup(BlipIcon icon, string name) { Icon = icon; Name = name; Type = BlipType.Contact; }
    }

    public class GraphicsEventArgs : EventArgs
    {
        public readonly Graphics Graphics;
        internal GraphicsEventArgs(Graphics g) { Graphics = g; }
    }

    // What a frame draws is kept, so the host can print the screen.
    // A text with a bar of one line's height behind it is the menu's cursor row: it is kept with "> ".
    public class Graphics
    {
        internal readonly List<KeyValuePair<PointF, string>> Texts = new List<KeyValuePair<PointF, string>>();
        internal readonly List<RectangleF> Bars = new List<RectangleF>();
        public void DrawText(string text, float x, float y, System.Drawing.Color color, Font font)
        {
            if (font != null && !text.StartsWith("> ") && Bars.Any(b => Math.Abs(b.Height - font.Height * 1.3f) < 0.5f && b.Contains(x, y + 1))) text = "> " + text;
            Texts.Add(new KeyValuePair<PointF, string>(new PointF(x, y), text));
        }
        public void DrawRectangle(float cx, float cy, float w, float h, System.Drawing.Color color) { Bars.Add(new RectangleF(cx - w / 2, cy - h / 2, w, h)); }
    }

    public class KeyEventArgs : EventArgs
    {
        public readonly Keys Key;
        public readonly bool Shift, Control, Alt;
        public KeyEventArgs(Keys keyData)
        {
            Key = keyData & Keys.KeyCode; Shift = (keyData & Keys.Shift) != 0; Control = (keyData & Keys.Control) != 0; Alt = (keyData & Keys.Alt) != 0;
        }
    }

    public class PhoneDialEventArgs : EventArgs
    {
        public readonly string PhoneNumber;
        public PhoneDialEventArgs(string number) { PhoneNumber = number; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void GraphicsEventHandler(object sender, GraphicsEventArgs e);
    public delegate void PhoneDialEventHandler(object sender, PhoneDialEventArgs e);

    public abstract class Script
    {
        public int Interval { get; set; }
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event GraphicsEventHandler PerFrameDrawing;
        public event PhoneDialEventHandler PhoneNumberDialed;
        internal int nextTick;
        public Player Player { get { return Sim.Player; } }
        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKey(KeyEventArgs e) { KeyDown?.Invoke(this, e); }
        internal void RaiseDraw(GraphicsEventArgs e) { PerFrameDrawing?.Invoke(this, e); }
        internal void RaiseDial(PhoneDialEventArgs e) { PhoneNumberDialed?.Invoke(this, e); }
    }

    public static class Game
    {
        public static string InstallFolder { get { return Sim.Folder; } }
        public static Player LocalPlayer { get { return Sim.Player; } }
        /// <summary>
        /// Fixed at 1280x720 here; the game gives its real screen size.
        /// </summary>
        public static Size Resolution { get { return new Size(1280, 720); } }
        public static GameEpisode CurrentEpisode { get { return GameEpisode.GTAIV; } }
        public static void DisplayText(string text, int ms) { Sim.Say(text); }
        public static void DisplayText(string text) { Sim.Say(text); }
        /// <summary>
        /// Always 0 here, whatever the statistic.
        /// </summary>
        public static int GetIntegerStatistic(IntegerStatistic s) { return 0; }
        /// <summary>
        /// Only Aim can read as pressed, and only while the host's aim command has a target; any
        /// other key never does here.
        /// </summary>
        public static bool isGameKeyPressed(GameKey k) { return k == GameKey.Aim && Sim.Player.aimingAt != null; }
        /// <summary>
        /// Both fades do nothing here; the game fades the screen out and back in over ms.
        /// </summary>
        public static void FadeScreenOut(int ms) { }
        public static void FadeScreenIn(int ms) { }
    }

    public static class World
    {
        public static TimeSpan CurrentDayTime { get { return TimeSpan.FromMinutes(Math.Floor(Sim.GameMinutes) % 1440); } }
        public static Ped[] GetPeds(Vector3 at, float radius) { return Sim.Peds.Where(p => p.alive && p.Position.DistanceTo(at) <= radius).ToArray(); }
        public static Vehicle[] GetVehicles(Vector3 at, float radius) { return Sim.Vehicles.Where(v => v.alive && v.Position.DistanceTo(at) <= radius).ToArray(); }
        public static Ped CreatePed(Model m, Vector3 at) { Ped p = new Ped(m, at); Sim.Peds.Add(p); return p; }
        public static Vehicle CreateVehicle(Model m, Vector3 at) { Vehicle v = new Vehicle(m, at); Sim.Vehicles.Add(v); return v; }
        public static Object CreateObject(Model m, Vector3 at) { Object o = new Object(m, at); Sim.Objects.Add(o); return o; }
        public static Vector3 GetNextPositionOnStreet(Vector3 p) { return Map.Street(p); }
        public static Vector3 GetNextPositionOnPavement(Vector3 p) { Vector3 s = Map.Street(p); return new Vector3(s.X + 4f, s.Y + 4f, s.Z); }
        public static float GetGroundZ(Vector3 p) { return Map.GroundZ; }
        public static string GetZoneName(Vector3 p) { return Map.ZoneAt(p).Label; }
        public static string GetStreetName(Vector3 p) { return Map.ZoneAt(p).Street; }
    }
}
