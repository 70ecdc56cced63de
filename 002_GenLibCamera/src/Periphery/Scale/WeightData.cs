/*
 * A float weight tagged with kilograms or tonnes, converted through kilograms so weights in
 * different units can be added, subtracted and shown as text. The arithmetic operators keep the
 * left operand's unit and convert the right one to it first.
 */
using System;

namespace GenLib.Periphery.Scale
{
	//==============================================================
	public enum UnitOfMessure
	{
		Kilograms,
		Tonnes
	}

	//==============================================================
	/// <summary>
	/// A weight with its unit.
	/// </summary>
	public struct WeightData
	{
		public WeightData(float value, UnitOfMessure unit)
		{
			Value = value;
			Unit = unit;
		}
		//--------------------------------------------------------------
		public float Value { get; private set; }
		public UnitOfMessure Unit { get; private set; }
		//--------------------------------------------------------------
		public WeightData ConvertTo(UnitOfMessure unit)
		{
			// Scales through kilograms: 2.5 t to kg is 2.5 * 1000 / 1 = 2500, and 2500 kg to t is
			// 2500 * 1 / 1000 = 2.5.
			return new WeightData(Value * KilogramsPer(Unit) / KilogramsPer(unit), unit);
		}
		//--------------------------------------------------------------
		public static WeightData operator +(WeightData a, WeightData b)
		{
			// The result keeps a's unit: 1 t + 500 kg converts 500 kg to 0.5 t and gives 1.5 t.
			return new WeightData(a.Value + b.ConvertTo(a.Unit).Value, a.Unit);
		}
		//--------------------------------------------------------------
		public static WeightData operator -(WeightData a, WeightData b)
		{
			return new WeightData(a.Value - b.ConvertTo(a.Unit).Value, a.Unit);
		}
		//--------------------------------------------------------------
		/// <summary>
		/// Tonnes with two decimals, kilograms whole, for example "12.34 t" or "12340 kg".
		/// </summary>
		public static String GetStandardWeightText(WeightData weight, bool withUnit)
		{
			// The "0.00" and "0" formats round the value and use the current culture's decimal
			// separator.
			String text = weight.Value.ToString(weight.Unit == UnitOfMessure.Tonnes ? "0.00" : "0");
			return withUnit ? text + " " + GetStandardUomText(weight.Unit) : text;
		}
		//--------------------------------------------------------------
		public static String GetStandardUomText(UnitOfMessure unit)
		{
			return unit == UnitOfMessure.Tonnes ? "t" : "kg";
		}
		//--------------------------------------------------------------
		private static float KilogramsPer(UnitOfMessure unit)
		{
			return unit == UnitOfMessure.Tonnes ? 1000f : 1f;
		}
	}
}
