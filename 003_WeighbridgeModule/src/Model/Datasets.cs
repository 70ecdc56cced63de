/*
 * Row classes for the SQLite tables, where each property becomes a column and the [PrimaryKey]
 * property identifies the row for Find lookups and replacements.
 */
using System;
using SQLite;

namespace WeighbridgeModule.Model
{
    // The datasets downloaded from the weighbridge server, each stored in its own table.

    class ContainerType
    {
        [PrimaryKey] public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Volume in cubic metres; the swing-rate density divides net tonnes by it, and a value of
        /// zero or less means no density can be worked out.
        /// </summary>
        public double VolumeM3 { get; set; }
    }

    class WasteType
    {
        [PrimaryKey] public string Code { get; set; }
        public string Description { get; set; }
    }

    class Vendor
    {
        [PrimaryKey] public string Id { get; set; }
        public string Name { get; set; }
        public bool IsHauler { get; set; }
        /// <summary>
        /// Session.SubLocations returns the vendors that have this flag set.
        /// </summary>
        public bool IsSubLocation { get; set; }
    }

    /// <summary>
    /// A price: the rate of a waste type in a container type, with its swing rate.
    /// </summary>
    class BillingInfo
    {
        [PrimaryKey] public string Id { get; set; }
        /// <summary>
        /// These hold codes that match WasteType.Code and ContainerType.Code.
        /// </summary>
        public string WasteType { get; set; }
        public string ContainerType { get; set; }
        public decimal Rate { get; set; }
        public string BillingUnit { get; set; }
        /// <summary>
        /// When the density of a ticket is above SwingDensity (tonnes per m3), Session names its
        /// swing-rate part "Excess weight"; otherwise it names it "Volume".
        /// </summary>
        public bool SwingRateEnabled { get; set; }
        public decimal SwingRatePerM3 { get; set; }
        public double SwingDensity { get; set; }
        public decimal SwingRateExcessPerTonne { get; set; }
    }

    class TermsCode
    {
        [PrimaryKey] public string Code { get; set; }
        public string Description { get; set; }
    }

    class RouteSummary
    {
        [PrimaryKey] public string Id { get; set; }
        public string RouteName { get; set; }
        public decimal CustomerNumber { get; set; }
        public DateTime Date { get; set; }
    }

    class Suburb
    {
        [PrimaryKey] public int Id { get; set; }
        public string Name { get; set; }
        public string Postcode { get; set; }
    }

    class Truck
    {
        [PrimaryKey] public string TruckNumber { get; set; }
        public string PlateNumber { get; set; }
        public decimal HaulerNumber { get; set; }
    }

    class TruckTrailer
    {
        [PrimaryKey] public string TrailerId { get; set; }
        public string TruckNumber { get; set; }
        public string PlateNumber { get; set; }
    }

    class Customer
    {
        /// <summary>
        /// Keyed by a decimal customer number, the same type Booking.CustomerNumber carries.
        /// </summary>
        [PrimaryKey] public decimal CustomerNumber { get; set; }
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string TermsCode { get; set; }
        /// <summary>
        /// These are nullable, so rows without the times store null.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public DateTime? LastUpdatedTime { get; set; }
    }

    class WasteInventory
    {
        [PrimaryKey] public string Id { get; set; }
        public string WasteType { get; set; }
        /// <summary>
        /// Unit is free text here, not a UnitOfMessure.
        /// </summary>
        public double Quantity { get; set; }
        public string Unit { get; set; }
    }

    class Booking
    {
        [PrimaryKey] public string BookingNum { get; set; }
        public decimal CustomerNumber { get; set; }
        public string TruckNumber { get; set; }
        public string WasteType { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// One persisted key/value pair of SessionRepository, the value in JSON.
    /// </summary>
    class GenericInfo
    {
        [PrimaryKey] public string Key { get; set; }
        public string Value { get; set; }
    }
}
