/*
 * Converts site-number strings to decimals so that site IDs compare by numeric value, with blank
 * or unparsable text counting as zero.
 */
namespace WeighbridgeModule.Helper
{
	internal static class SiteNumHelper
	{
		public static bool IsEmpty(string siteNum)
		{
			return IsEmpty(ConvertToDec(siteNum));
		}

		public static bool IsEmpty(decimal siteNum)
		{
			return siteNum == 0M;
		}

		public static decimal ConvertToDec(string siteNum)
		{
			if (string.IsNullOrWhiteSpace(siteNum))
			{
				return 0M;
			}

			var value = 0M;
			// A failed parse leaves value at 0, so "abc" reads as empty.
			decimal.TryParse(siteNum, out value);
			return value;
		}

		public static bool IsSame(string num1, string num2)
		{
			return ConvertToDec(num1) == ConvertToDec(num2);
		}
	}
}
