/*
 * Models a weighbridge ticket and its weighings, with enums for how weights were taken, how the
 * ticket is billed and what state it is in. Combined weights add the trailer's weighing to the
 * truck's only when a trailer ticket exists and is enabled. The net weight is the combined gross
 * minus the combined tare. Grand totals add the ticket's charges to those of its sub-tickets,
 * recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.Model
{
    enum TicketWeightSource
    {
        Scale,
        ManualInput
    }

    enum TicketBillingType
    {
        PerTonne,
        Quantity,
        Volume
    }

    enum TicketStatus
    {
        Open,
        Completed,
        Voided
    }

    enum TicketSplitWeightType
    {
        None,
        TruckAndTrailer
    }

    enum TicketServiceFunction
    {
        Disposal,
        Collection
    }

    /// <summary>
    /// The weighings of one vehicle: the truck's in a Ticket, the trailer's in its TrailerTicket.
    /// </summary>
    class TicketWeighing
    {
        public WeightData WeightIn { get; set; }
        public WeightData WeightOut { get; set; }
        public DateTime? WeightInTime { get; set; }
        public DateTime? WeightOutTime { get; set; }
        public WeightData WeightGross { get; set; }
        public WeightData WeightTare { get; set; }
        public DateTime? WeightGrossTime { get; set; }
        public DateTime? WeightTareTime { get; set; }
        /// <summary>
        /// Records whether each weight came from the scale or was typed in.
        /// </summary>
        public TicketWeightSource WeightGrossSource { get; set; }
        public TicketWeightSource WeightTareSource { get; set; }
    }

    class TrailerTicket : TicketWeighing
    {
        /// <summary>
        /// When false, the trailer's weighings are left out of every combined weight, even though
        /// the trailer ticket is present.
        /// </summary>
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A weighbridge ticket: the truck's weighings, with its trailer's, the billing, the payments
    /// and the sub-tickets for more waste on the same visit.
    /// </summary>
    class Ticket : TicketWeighing
    {
        public string TicketNumber { get; set; }
        public TicketStatus Status { get; set; }
        public DateTime GenerationTime { get; set; }
        public DateTime? UpdateTimeStamp { get; set; }
        public string BookingNum { get; set; }
        public string PONumber { get; set; }
        public string Comment { get; set; }
        public decimal CustomerNumber { get; set; }
        public string SubLocationId { get; set; }
        public TicketSplitWeightType SplitWeightType { get; set; }
        /// <summary>
        /// May be null; the combined weights then use the truck's weighings only.
        /// </summary>
        public TrailerTicket TrailerTicket { get; set; }

        public string WasteType { get; set; }
        public string WasteId { get; set; }
        public string LicenseType { get; set; }
        public TicketServiceFunction ServiceFunction { get; set; }
        public string ContainerType { get; set; }
        public string ContainerNum { get; set; }
        /// <summary>
        /// Held as text, unlike the WeightData weights.
        /// </summary>
        public string ContainerTareWeight { get; set; }
        public string SealNum { get; set; }
        public decimal HaulerNumber { get; set; }
        public string TruckNumber { get; set; }
        public string TruckPlateNumber { get; set; }

        public TicketBillingType BillingUnitType { get; set; }
        public string BillingUnit { get; set; }
        public decimal BillingRate { get; set; }
        public double BillingMinWeight { get; set; }
        public decimal Quantity { get; set; }
        public DateTime? QuantityUpdatedTime { get; set; }
        public decimal VolumeAmount { get; set; }
        public DateTime? VolumeUpdatedTime { get; set; }
        public BillingInfo EmbeddedRate { get; set; }
        public bool PriceHidden { get; set; }

        public decimal TotalChargeExcTax { get; set; }
        public decimal Tax { get; set; }
        public decimal TotalChargeIncTax { get; set; }
        public string PaidBy { get; set; }
        public decimal PaymentAmount { get; set; }
        public decimal VoucherPayment { get; set; }
        public decimal CashPayment { get; set; }
        public decimal CardPayment { get; set; }

        /// <summary>
        /// Starts as an empty list so the grand totals can sum it directly; if null is assigned,
        /// Sum throws.
        /// </summary>
        public List<Ticket> SubTickets { get; set; } = new List<Ticket>();

        // The truck's weighings plus the trailer's, when the trailer is enabled.
        public WeightData WeightGrossCombined => this.Combined(t => t.WeightGross);
        public WeightData WeightTareCombined => this.Combined(t => t.WeightTare);
        public WeightData WeightInCombined => this.Combined(t => t.WeightIn);
        public WeightData WeightOutCombined => this.Combined(t => t.WeightOut);
        /// <summary>
        /// The subtraction keeps the gross weight's unit: a gross of 20 t and a tare of 8500 kg
        /// gives 20 - 8.5 = 11.5 t.
        /// </summary>
        public WeightData WeightNetCombined => this.WeightGrossCombined - this.WeightTareCombined;

        // The ticket's own charges plus its sub-tickets'.
        public decimal GrandTotalChargeExcTax => this.TotalChargeExcTax + this.SubTickets.Sum(t => t.GrandTotalChargeExcTax);
        /// <summary>
        /// The recursion also reaches sub-tickets of sub-tickets: a ticket with tax 10 and one
        /// sub-ticket with tax 5, which itself holds one with tax 2, gives 17.
        /// </summary>
        public decimal GrandTax => this.Tax + this.SubTickets.Sum(t => t.GrandTax);
        public decimal GrandTotalChargeIncTax => this.TotalChargeIncTax + this.SubTickets.Sum(t => t.GrandTotalChargeIncTax);

        private WeightData Combined(Func<TicketWeighing, WeightData> weight)
        {
            // Only an enabled trailer counts, and the sum takes the truck's unit: a truck at 12 t
            // plus a trailer at 9000 kg gives 21 t.
            return this.TrailerTicket != null && this.TrailerTicket.Enabled
                ? weight(this) + weight(this.TrailerTicket)
                : weight(this);
        }

        /// <summary>
        /// The unit the ticket's weights are shown in: kilograms when billed by the kilogram,
        /// else tonnes.
        /// </summary>
        public UnitOfMessure GetBillingUnitForWeight()
        {
            // Only "kg", in any letter case, selects kilograms; null, empty or any other text such
            // as "t" gives tonnes.
            return string.Equals(this.BillingUnit, "kg", StringComparison.OrdinalIgnoreCase) ? UnitOfMessure.Kilograms : UnitOfMessure.Tonnes;
        }

        /// <summary>
        /// The rate the ticket carries, or null when it carries none.
        /// </summary>
        public BillingInfo GetEmbeddedRate()
        {
            return this.EmbeddedRate;
        }
    }
}
