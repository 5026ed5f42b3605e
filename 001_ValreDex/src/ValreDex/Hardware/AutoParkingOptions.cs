/*
 * Holds automatic-parking settings with their defaults, and the per-reading page snapshot that
 * AutoParkingController compares before and after its awaits.
 */
using System;

namespace ValreDex.Hardware
{
    internal sealed class AutoParkingOptions
    {
        internal bool Enabled, Entry = true, PaidExit = true, SingleCamera = true;
        internal int DelaySeconds = 2, CooldownSeconds = 120, ReceiptPaperMm;
        internal string Revision = "", ReceiptPrinter = "";
    }
    internal sealed class AutoParkingSnapshot
    {
        internal string Scope, Lane, SourceLane, Plate, ReadKey, VehicleType, BookingType, BookingId, LookupPlate, PaymentScreen, Amount, Due, Fare;
        internal bool Visible, Busy, LocalConfirmed, TypeChosen, BookingTypeAllowed, PaymentPending, CashSelected, Admin;
        internal DateTime ReadUtc, LookupUtc;
        /// <summary>
        /// string.Join writes null fields as empty, so null and "" give the same fingerprint; flags
        /// such as Busy or Visible and ReadUtc are left out and can change without blocking a save.
        /// </summary>
        internal string Fingerprint { get { return string.Join("|", new object[] { Scope, Lane, ReadKey, Plate, VehicleType, BookingType, BookingId, LookupPlate, Amount, Due, Fare, CashSelected, LookupUtc.Ticks, SourceLane }); } }
    }
}
