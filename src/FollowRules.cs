using System;
using System.Collections.Generic;

namespace GTA4Overhaul
{
    /// <summary>
    /// Pure rules for crew behaviour while the player is riding (kept free of GTA calls so
    /// they can be checked on their own).
    /// </summary>
    internal static class FollowRules
    {
        public const float StopShortMetres = 3.5f;
        public const float StickMetres = 9f;                // narrow leeway: stay within a few metres of the player
        public const float LostMetres = 25f;                // further back than that counts as lost contact
        public const float OutOfCarWarp = 35f;
        public const float FootTeleport = 60f;              // far out of car, stopped or not: back to the player
        public const float SprintSpeed = 5.2f;              // moving at least this fast on foot counts as sprinting
        public const int OutOfCarWarpDelayMs = 3000;
        public const float JoinFightMetres = 40f;
        public const int JoinFightMs = 4000;
        public const bool GroupWithLeader = false;
        public const int OwnAiMs = 1200;
        public const int OrderEveryMs = 2500;
        public const int MaxOrdersPerCar = 6;

        /// <summary>
        /// True when the wanted helmet state differs from the current one.
        /// </summary>
        public static bool HelmetNeeds(bool want, bool has) { return want != has; }
        public const int SettleMs = 5000;
        public const int MaxOrders = 8;

        /// <summary>
        /// The player is moving at sprint speed or faster.
        /// </summary>
        public static bool PlayerSprinting(float speedMs) { return speedMs >= SprintSpeed; }

        /// <summary>
        /// The car is lost: past LostMetres while it still moves, or past FootTeleport.
        /// </summary>
        public static bool NeedsOwnVehicle(float distToCar, float carSpeedMs)
        {
            // Lost needs at least LostMetres plus a car moving faster than 3 m/s, or at least
            // FootTeleport whatever the speed. For example, 30 m behind a parked car is not lost,
            // but 60 m behind it is.
            return distToCar >= LostMetres && (carSpeedMs > 3f || distToCar >= FootTeleport);
        }

        public static bool MayChaseWitness(bool playerInCar, bool playerGettingIn, bool witnessStillCalling)
        {
            // Witnesses are chased only while the player is fully on foot and not getting in, so
            // the crew is never left behind by a departing car.
            return !playerInCar && !playerGettingIn && witnessStillCalling;
        }

        /// <summary>
        /// One npc per free seat of the car, in seat order; missing seats are skipped.
        /// </summary>
        public static List<int> BoardPlan(bool[] exists, bool[] taken, int waiting)
        {
            List<int> picks = new List<int>();
            // Only seats 0-2 are looked at, so exists and taken need at least three entries. It
            // stops once every waiting npc has a seat, and a waiting of zero or less gives an
            // empty plan.
            for (int seat = 0; seat < 3 && picks.Count < waiting; seat++)
                if (exists[seat] && !taken[seat]) picks.Add(seat);
            return picks;
        }

        public static bool MayOrderBoard(int msSinceSat, int msSinceLastOrder, int ordersSoFar)
        {
            // All three must hold: the member's own AI gets OwnAiMs after sitting, orders are
            // spaced OrderEveryMs apart, and a car gets at most MaxOrdersPerCar orders.
            return msSinceSat > OwnAiMs && msSinceLastOrder >= OrderEveryMs && ordersSoFar < MaxOrdersPerCar;
        }

        /// <summary>
        /// The player's ped is back on foot again but a crew member has somehow ended up in the
        /// driver's seat of its car: get them back out (limited to two recoveries a minute so a
        /// stopped car cannot loop it).
        /// </summary>
        public static bool ShouldRecoverSeat(bool playerWasDriver, int msSinceDriving,
                                             bool crewInDriverSeat, int recoveriesLastMinute)
        {
            // This applies only within 3.5 s of the player leaving the driver seat. Later seat
            // changes are left alone.
            return playerWasDriver && msSinceDriving <= 3500 && crewInDriverSeat
                   && recoveriesLastMinute < 2;
        }

        /// <summary>
        /// Seats for a group (-1 for the leader, -1 as seat for the driver seat): the first one
        /// takes the driver seat unless the driver is kept and that seat is taken, the rest fill
        /// the passenger seats in order; those beyond the seats get none.
        /// </summary>
        public static List<int[]> GroupPlan(bool withLeader, bool keepDriver, bool driverSeatFree,
                                            int members, int passengerSeats)
        {
            List<int[]> plan = new List<int[]>();
            List<int> order = new List<int>();
            for (int i = 0; i < members; i++) order.Add(i);
            if (withLeader) order.Insert(0, -1);
            // With no members and no leader there is nothing to seat, so the plan is empty.
            if (order.Count == 0) return plan;
            // A free driver seat cancels keepDriver, so the first in order always takes it.
            if (keepDriver && driverSeatFree) keepDriver = false;
            int next = 0;
            if (!keepDriver)
            {
                // Seat -1 is the driver seat. For example, a leader, 2 members, a free driver seat
                // and 1 passenger seat give {-1,-1} and {0,0}, and member 1 gets no seat.
                plan.Add(new[] { order[next], -1 });
                next++;
            }
            for (int seat = 0; seat < passengerSeats; seat++)
            {
                if (next >= order.Count) break;
                plan.Add(new[] { order[next], seat });
                next++;
            }
            return plan;
        }

        public static bool MayOrderLeave(bool playerInCar, bool playerEntering,
                                         int msSinceCar, int ordersInWindow)
        {
            // Leave orders wait SettleMs after the car and are capped at MaxOrders per window.
            return !playerInCar && !playerEntering && msSinceCar > SettleMs && ordersInWindow < MaxOrders;
        }
    }
}
