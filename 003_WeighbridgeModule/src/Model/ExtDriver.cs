using System;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.Model
{
    class ExtDriver
    {
        public int Id { get; set; }
        public string FullName { get; set; }
        public string Company { get; set; }
        public string Mobile { get; set; }
        public ExtDriverInduction LatestInduction { get; set; }
    }

    class ExtDriverInduction
    {
        /// <summary>
        /// The driver's offence count at each offence level.
        /// </summary>
        public int[] OffencesByLevel { get; set; }
    }

    /// <summary>
    /// An overweight offence of a driver's truck or trailer.
    /// </summary>
    class ExtDriverOffence
    {
        public static readonly int OffenceLevelCount = 5;
        // Per level, the overweight fraction up to which the level applies, and the offences
        // allowed at it.
        public static readonly double[] MaxPercent = { 0.05, 0.1, 0.2, 0.3, 1.0 };
        public static readonly int[] MaxOffenceAllowed = { 3, 2, 1, 1, 0 };

        public ExtDriver Driver { get; set; }
        public string OverweightType { get; set; }
        public WeightData Weight { get; set; }
        public WeightData MaxWeight { get; set; }
        public WeightData Overweight => this.Weight - this.MaxWeight;
        public double Percent => this.Overweight.ConvertTo(this.MaxWeight.Unit).Value / (double)this.MaxWeight.Value;
        public decimal SiteNum { get; set; }
        public string TruckNum { get; set; }
        public string TrailerID { get; set; }
        public DateTime Time { get; set; }
    }
}
