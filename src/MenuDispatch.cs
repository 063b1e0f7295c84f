/*
 * Defines the menu kinds and menu actions as plain enums.
 */
namespace GTA4Overhaul
{
    internal enum MenuKind { None, Dealer, Customer, Car }
    internal enum MenuAct { None, Confirm, Close }
}
