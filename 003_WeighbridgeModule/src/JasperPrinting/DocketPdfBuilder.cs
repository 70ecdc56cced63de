/*
 * Builds docket and overweight-notice PDFs by filling a flat key/value map, substituting it into
 * an XML template and handing the result to a batch script. CreatePdf builds the map from a
 * ticket, customer and driver, and CreatePdfForOverweightNotice builds it from a driver offence.
 * Both then call DoCreatePdf, which reads the template line by line, replaces each {{key}} token
 * with the XML-escaped value and strips any tokens left over. It then writes input.xml into the
 * JasperPrinting folder and runs GeneratePdf.bat with the Jasper report path and the output path.
 * Docket weights are converted to the ticket's billing unit before formatting, and most missing
 * values print as N/A.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeighbridgeModule.Helper;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule.JasperPrinting
{
	internal static class DocketPdfBuilder
	{
		/// <summary>
		/// Unspecified times are taken as already local, UTC times are converted, and Local times
		/// pass through unchanged. The short date and time forms follow the current culture.
		/// </summary>
		private static string GetLocalDateTimeText(DateTime? time)
		{
			if (!time.HasValue)
			{
				return "N/A";
			}
			var dt = time.Value;
			if (time.Value.Kind == DateTimeKind.Unspecified)
			{
				dt = DateTime.SpecifyKind(time.Value, DateTimeKind.Local);
			}
			else if (time.Value.Kind == DateTimeKind.Utc)
			{
				dt = time.Value.ToLocalTime();
			}
			return $"{dt.ToShortDateString()} {dt.ToShortTimeString()}";
		}

		private static string FormatStringText(string s)
		{
			return string.IsNullOrEmpty(s) ? "N/A" : s;
		}

		/// <summary>
		/// Converts to the billing unit first, so a docket prints all its weights in one unit.
		/// </summary>
		private static string FormatWeightText(GenLib.Periphery.Scale.WeightData weight, GenLib.Periphery.Scale.UnitOfMessure billingUnit)
		{
			weight = weight.ConvertTo(billingUnit);
			return GenLib.Periphery.Scale.WeightData.GetStandardWeightText(weight, true);
		}

		private static readonly string LogSource = "DocketPdfBuilder";

		public static readonly string JasperFilesFolderName = "JasperFiles";

		/// <summary>
		/// Creates the folder on every read. On an IOException it only logs and still returns the
		/// path, so a later File.Exists check on a report inside it reports the missing file
		/// instead.
		/// </summary>
		public static string JasperFilesPath
		{
			get
			{
				var path = Path.Combine(Program.AppDataPath, JasperFilesFolderName);
				try
				{
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
				}
				catch (IOException exception)
				{
					GenLib.Utils.Logger.Error(LogSource, $"Error when creating Jasper files folder: {exception.Message}");
				}
				return path;
			}
		}

		/// <summary>
		/// Returns the token map for one ticket. For sub-tickets it calls itself and merges their
		/// maps under numbered prefixes, so one template can print a main ticket and its extra
		/// items.
		/// </summary>
		private static Dictionary<string, string> GenerateTemplateValues(Session session, Ticket ticket, Customer customer, ExtDriver driver)
		{
			var param = new Dictionary<string, string>();
			var billingUnit = ticket.GetBillingUnitForWeight();

			param["booking_no"] = FormatStringText(ticket.BookingNum);
			param["purchase_order_no"] = FormatStringText(ticket.PONumber);
			param["Comment"] = FormatStringText(ticket.Comment);
			
			// A value of 1234 prints as "1234.0" and 12.5 as "12.5". At least one decimal is
			// always shown, and up to six.
			param["cust_number"] = ticket.CustomerNumber.ToString("0.0#####");
			param["cust_address_1"] = (customer == null ? "N/A" : customer.AddressLine1);
			param["cust_city"] = (customer == null ? "N/A" : customer.City);
			param["cust_name"] = (customer == null ? "N/A" : customer.Name);

			var termsCode = string.Empty;
			var termsDesc = string.Empty;
			if (customer == null)
			{
				termsDesc = "N/A";
			}
			else
			{
				// Matches the terms code case-insensitively. An unknown code leaves both terms
				// fields empty rather than N/A, while a missing customer gives N/A for the
				// description only.
				var terms = SessionRepository.GetTermsCodes().Find(x => string.Equals(x.Code, customer.TermsCode, StringComparison.InvariantCultureIgnoreCase));
				termsDesc = (terms == null ? string.Empty : terms.Description);
				termsCode = (terms == null ? string.Empty : terms.Code);
			}
			param["cust_terms_code"] = termsCode;
			param["cust_terms_desc"] = termsDesc;

			param["split_weight_type"] = ticket.SplitWeightType.ToString();

			DateTime? truckWeightInTime = ticket.WeightInTime;
			DateTime? truckWeightOutTime = ticket.WeightOutTime;
			DateTime? truckWeightGrossTime = ticket.WeightGrossTime;
			DateTime? truckWeightTareTime = ticket.WeightTareTime;
			var truckWeightGrossIsManual = ticket.WeightGrossSource == TicketWeightSource.ManualInput;
			var truckWeightTareIsManual = ticket.WeightTareSource == TicketWeightSource.ManualInput;
			
			param["truck_gross_datetime"] = GetLocalDateTimeText(ticket.WeightGrossTime);
			param["truck_gross_weight"] = FormatWeightText(ticket.WeightGross, billingUnit);
			param["truck_gross_weight_is_manual"] = truckWeightGrossIsManual.ToString();

			param["truck_tare_datetime"] = GetLocalDateTimeText(ticket.WeightTareTime);
			param["truck_tare_weight"] = FormatWeightText(ticket.WeightTare, billingUnit);
			param["truck_tare_weight_is_manual"] = truckWeightTareIsManual.ToString();

			if (ticket.TrailerTicket != null && ticket.TrailerTicket.Enabled)
			{
				// we are going to get the info from the trailer, need to get earliest weighin and latest weigh out.
				var trailer = ticket.TrailerTicket;
				param["trailer_1_gross_datetime"] = GetLocalDateTimeText(trailer.WeightGrossTime);
				param["trailer_1_gross_weight"] = FormatWeightText(trailer.WeightGross, billingUnit);
				param["trailer_1_gross_weight_is_manual"] = (trailer.WeightGrossSource == TicketWeightSource.ManualInput).ToString();

				param["trailer_1_tare_datetime"] = GetLocalDateTimeText(trailer.WeightTareTime);
				param["trailer_1_tare_weight"] = FormatWeightText(trailer.WeightTare, billingUnit);
				param["trailer_1_tare_weight_is_manual"] = (trailer.WeightTareSource == TicketWeightSource.ManualInput).ToString();

				// Lifted comparisons on DateTime? are false when either side is null, so a missing
				// time on either ticket never replaces the truck value.
				if (trailer.WeightInTime < truckWeightInTime)
				{
					truckWeightInTime = trailer.WeightInTime;
				}

				if (trailer.WeightOutTime > truckWeightOutTime)
				{
					truckWeightOutTime = trailer.WeightOutTime;
				}

				if (trailer.WeightGrossTime > truckWeightGrossTime)
				{
					truckWeightGrossTime = trailer.WeightGrossTime;
				}

				if (trailer.WeightTareTime > truckWeightTareTime)
				{
					truckWeightTareTime = trailer.WeightTareTime;
				}

				// The combined weighing counts as manual if either the truck or the trailer weight
				// was entered by hand.
				truckWeightGrossIsManual |= trailer.WeightGrossSource == TicketWeightSource.ManualInput;
				truckWeightTareIsManual |= trailer.WeightTareSource == TicketWeightSource.ManualInput;
			}

			param["gross_datetime"] = GetLocalDateTimeText(truckWeightGrossTime);
			param["gross_weight"] = FormatWeightText(ticket.WeightGrossCombined, billingUnit);
			param["gross_weight_is_manual"] = truckWeightGrossIsManual.ToString();

			param["tare_datetime"] = GetLocalDateTimeText(truckWeightTareTime);
			param["tare_weight"] = FormatWeightText(ticket.WeightTareCombined, billingUnit);
			param["tare_weight_is_manual"] = truckWeightTareIsManual.ToString();

			param["tonnage"] = FormatWeightText(ticket.WeightNetCombined, billingUnit);
			// weight mirrors tonnage here. The Quantity and Volume branches below overwrite both
			// keys together.
			param["weight"] = param["tonnage"];
			
			param["first_weight"] = FormatWeightText(ticket.WeightInCombined, billingUnit);
			param["first_weight_datetime"] = GetLocalDateTimeText(truckWeightInTime);
			param["second_weight"] = FormatWeightText(ticket.WeightOutCombined, billingUnit);
			param["second_weight_datetime"] = GetLocalDateTimeText(truckWeightOutTime);
			
			string billingUnitText = string.Empty;
			// Billing types other than these three leave billing_unit empty. Quantity and Volume
			// replace the weighed net with their own amount and stamp gross and tare with the time
			// that amount was last updated.
			if (ticket.BillingUnitType == TicketBillingType.PerTonne)
			{
				billingUnitText = GenLib.Periphery.Scale.WeightData.GetStandardUomText(billingUnit);
			}
			else if (ticket.BillingUnitType == TicketBillingType.Quantity)
			{
				billingUnitText = ticket.BillingUnit;
				param["Quantity"] = ticket.Quantity.ToString();
				param["tonnage"] = ticket.Quantity.ToString();
				param["weight"] = param["tonnage"];

				param["gross_datetime"] = GetLocalDateTimeText(ticket.QuantityUpdatedTime);
				param["tare_datetime"] = GetLocalDateTimeText(ticket.QuantityUpdatedTime);
			}
			else if (ticket.BillingUnitType == TicketBillingType.Volume)
			{
				billingUnitText = ticket.BillingUnit;
				param["Volume"] = ticket.VolumeAmount.ToString();
				param["tonnage"] = TicketViewModel.GetVolumeText(ticket.VolumeAmount, ticket.BillingUnit, true);
				param["weight"] = param["tonnage"];

				param["gross_datetime"] = GetLocalDateTimeText(ticket.VolumeUpdatedTime);
				param["tare_datetime"] = GetLocalDateTimeText(ticket.VolumeUpdatedTime);
			}
			
			param["hauler_container_type"] = FormatStringText(ticket.ContainerType);
			// A hauler number of zero means none was set.
			param["hauler_number"] = (ticket.HaulerNumber == 0M ? "N/A" : ticket.HaulerNumber.ToString());
			param["hauler_truck_no"] = FormatStringText(ticket.TruckNumber);
			param["hauler_truck_plate_no"] = FormatStringText(ticket.TruckPlateNumber);
			
			param["container_number"] = ticket.ContainerNum;
			param["container_tare_weight"] = ticket.ContainerTareWeight;
			param["seal_number"] = ticket.SealNum;

			param["price_hidden"] = ticket.PriceHidden.ToString();
			
			param["billing_unit"] = billingUnitText;
			param["billing_rate"] = ticket.BillingRate.ToString("C");
			param["paid_by"] = FormatStringText(ticket.PaidBy);
			param["total_charge"] = ticket.GrandTotalChargeExcTax.ToString("C");
			param["total_chgs"] = ticket.GrandTotalChargeExcTax.ToString("C");
			param["tax"] = ticket.GrandTax.ToString("C");
			param["invoice_total"] = ticket.GrandTotalChargeIncTax.ToString("C");
			param["PaymentAmount"] = ticket.PaymentAmount.ToString("C");
			param["VoucherPayment"] = ticket.VoucherPayment.ToString("C");
			param["CashPayment"] = ticket.CashPayment.ToString("C");
			param["CardPayment"] = ticket.CardPayment.ToString("C");

			param["scale_site_name"] = Program.InstallationSettings.ScaleSiteName;
			param["scale_site_number"] = Program.InstallationSettings.SiteNumber;
			param["site_number"] = Program.InstallationSettings.SiteNumber;
			
			// Swing rate info
			var rateInfo = ticket.GetEmbeddedRate();
			// Swing rate keys are set only when swing rate is enabled and resolved without error,
			// which needs a session. Otherwise the tokens are stripped later and print blank.
			if (rateInfo == null)
			{
				GenLib.Utils.Logger.Warn(LogSource, $"No embedded rate info is found");
			}
			else if (rateInfo.SwingRateEnabled && session != null)
			{
				var swingInfo = session.GetSwingRateInfo(ticket, rateInfo);
				if (string.IsNullOrEmpty(swingInfo.Error))
				{
					// The swing keys are written only on success. On failure only
					// swing_rate_enabled is set to false, and the other swing tokens are later
					// stripped.
					param["swing_rate_enabled"] = true.ToString();
					param["swing_rate_per_m3"] = rateInfo.SwingRatePerM3.ToString("C");
					param["swing_rate_density"] = rateInfo.SwingDensity.ToString("0.0##");
					param["swing_rate_excess_per_tonne"] = rateInfo.SwingRateExcessPerTonne.ToString("C");

					param["swing_rate_name"] = swingInfo.Name;
					param["density"] = swingInfo.Density.ToString("0.0##");
					param["container_volume"] = swingInfo.Container.VolumeM3.ToString("0.0##");
				}
				else
				{
					param["swing_rate_enabled"] = false.ToString();
					GenLib.Utils.Logger.Warn(LogSource, $"Failed to get swing rate info: {swingInfo.Error}");
				}
			}
			
			// IsSame compares numerically, so a sub-location "05" matches a ticket value "5". With
			// no session the lookup yields null and the name prints as N/A.
			var subLocation = session?.SubLocations.Find(x => SiteNumHelper.IsSame(x.Id, ticket.SubLocationId));
			param["sub_location_id"] = FormatStringText(ticket.SubLocationId);
			param["sub_location_name"] = subLocation != null ? subLocation.Name : "N/A";
			
			// Falls back to the generation time when the ticket has never been updated.
			var date = ticket.UpdateTimeStamp ?? ticket.GenerationTime;
			param["ticket_date"] = GetLocalDateTimeText(date);
			param["ticket_number"] = FormatStringText(ticket.TicketNumber);
			param["ticket_status"] = ticket.Status.ToString();

			var wasteType = ticket.WasteType;
			if (session != null)
			{
				// Shows the waste type's description when its code is found, case-insensitively,
				// in the session's priced list. Otherwise the raw code is printed.
				var waste = session.WasteTypesWithPrice.Find(e => string.Equals(e.Code, ticket.WasteType, StringComparison.OrdinalIgnoreCase));
				if (waste != null)
				{
					wasteType = waste.Description;
				}
			}
			param["waste_type"] = FormatStringText(wasteType);
			param["serv_function"] = ticket.ServiceFunction.ToString();
			param["waste_id"] = FormatStringText(ticket.WasteId);
			param["license_type"] = FormatStringText(ticket.LicenseType);

			FillDriverInfo(driver, param);
			
			// The minimum is built directly in the billing unit, so the conversion inside
			// FormatWeightText leaves it unchanged.
			var minWeight = new GenLib.Periphery.Scale.WeightData(Convert.ToSingle(ticket.BillingMinWeight), billingUnit);
			param["min_weight"] = FormatWeightText(minWeight, billingUnit);
			
			param["operator"] = (session == null ? "N/A" : session.Token.User.UserName);

			param["extra_item_count"] = ticket.SubTickets.Count.ToString();
			if (ticket.SubTickets.Count > 0)
			{
				for (var i = 0; i < ticket.SubTickets.Count; i++)
				{
					// Each sub-ticket's full map is merged under a numbered prefix. For the first
					// sub-ticket, "ticket_number" becomes "extra01_ticket_number", and a tenth
					// gives "extra10_". Sub-tickets that have their own sub-tickets produce nested
					// prefixes such as "extra01_extra01_".
					foreach (var item in GenerateTemplateValues(session, ticket.SubTickets[i], customer, driver))
					{
						var key = $"extra{(i + 1):D2}_{item.Key}";
						param[key] = item.Value;
					}
				}
			}

			return param;
		}
		
		/// <summary>
		/// The returned path is empty on failure, with the reason in error, as passed through from
		/// DoCreatePdf.
		/// </summary>
		public static string CreatePdf(Session session, Ticket ticket, Customer customer, ExtDriver driver, string jasperFilename, out string error)
		{
			GenLib.Utils.Logger.Info(LogSource, $"Creating PDF for Jasper file: {jasperFilename}");
			error = null;
			
			var param = GenerateTemplateValues(session, ticket, customer, driver);
			const string templateFilename = "Template.xml";
			// The time is written with hyphens instead of colons, so it stays valid inside a
			// Windows file name.
			return DoCreatePdf(param, templateFilename, jasperFilename, Program.AppDataPath + "\\Dockets\\",
				string.Format("Docket_{0}_{1:yyyy-MM-dd}_{1:HH-mm-ss}.pdf", ticket.TicketNumber, DateTime.Now), out error);
		}

		/// <summary>
		/// Writes the same four driver keys whether or not a driver is given, using N/A for each
		/// when there is none.
		/// </summary>
		private static void FillDriverInfo(ExtDriver driver, Dictionary<string, string> param)
		{
			param["driver_id"] = (driver == null ? "N/A" : driver.Id.ToString());
			param["driver_name"] = (driver == null ? "N/A" : driver.FullName);
			param["driver_company"] = (driver == null ? "N/A" : driver.Company);
			param["driver_mobile"] = (driver == null ? "N/A" : driver.Mobile);
		}
		
		public static string CreatePdfForOverweightNotice(ExtDriverOffence offence, string jasperFilename, out string error)
		{
			GenLib.Utils.Logger.Info(LogSource, $"Creating PDF for Jasper file: {jasperFilename}");
			error = null;
			
			var param = new Dictionary<string, string>();
			FillDriverInfo(offence.Driver, param);
			
			// Without an induction, each of the OffenceLevelCount levels shows -1. When an
			// induction exists, its array length decides how many levels are written.
			var offences = Enumerable.Repeat(-1, ExtDriverOffence.OffenceLevelCount).ToArray();
			var induction = offence.Driver.LatestInduction;
			if (induction != null)
			{
				offences = induction.OffencesByLevel;
			}

			// The level count comes from the array actually used, which may be the induction's
			// array rather than OffenceLevelCount.
			for (var i = 0; i < offences.Length; i++)
			{
				param["current_offence_count_level_" + (i + 1)] = offences[i].ToString();
			}
			param["offence_level_count"] = ExtDriverOffence.OffenceLevelCount.ToString();
			// Reads MaxPercent and MaxOffenceAllowed by index up to OffenceLevelCount, so both
			// arrays need at least that many entries.
			for (var i = 0; i < ExtDriverOffence.OffenceLevelCount; i++)
			{
				param["offence_max_over_percent_level_" + (i + 1)] = ExtDriverOffence.MaxPercent[i].ToString();
				param["offence_allowed_level_" + (i + 1)] = ExtDriverOffence.MaxOffenceAllowed[i].ToString();
			}

			param["over_weight_type"] = offence.OverweightType.ToString();
			
			param["gross_weight"] = GenLib.Periphery.Scale.WeightData.GetStandardWeightText(offence.Weight, true);
			// The maximum and excess weights are converted to the unit of the measured weight, so
			// all three figures print in the same unit.
			param["max_weight"] = GenLib.Periphery.Scale.WeightData.GetStandardWeightText(offence.MaxWeight.ConvertTo(offence.Weight.Unit), true);
			param["over_weight"] = GenLib.Periphery.Scale.WeightData.GetStandardWeightText(offence.Overweight.ConvertTo(offence.Weight.Unit), true);

			// The "P" format multiplies by 100, so 0.125 prints as about "12.50 %" depending on
			// culture, while over_percent_num keeps the raw fraction.
			param["over_percent"] = offence.Percent.ToString("P");
			param["over_percent_num"] = offence.Percent.ToString();

			param["site_num"] = offence.SiteNum.ToString();
			param["site_name"] = string.Empty;

			param["truck_num"] = offence.TruckNum;
			param["trailer_id"] = offence.TrailerID;

			// The time uses a 24-hour clock with seconds, independent of culture.
			param["date_time"] = offence.Time.ToShortDateString() + " " + offence.Time.ToString("HH:mm:ss");
			var printDateTime = DateTime.Now;
			param["print_date_time"] = printDateTime.ToShortDateString() + " " + printDateTime.ToString("HH:mm:ss");

			const string templateFilename = "TemplateOverweightNotice.xml";
			var outputFilename = $"Overweight_{offence.TruckNum}_{offence.Time:yyyy-MM-dd}_{offence.Time:HH-mm-ss}.pdf";

			return DoCreatePdf(param, templateFilename, jasperFilename, Program.AppDataPath + "\\OverweightNotice\\", outputFilename, out error);
		}
		
		/// <summary>
		/// Returns the PDF path, or an empty string on failure with the error text in error.
		/// </summary>
		private static string DoCreatePdf(Dictionary<string, string> param, string templateFilename, string jasperFilename, string outputFolder, string outputFile, out string error)
		{
			error = null;
			// Templates, input.xml and GeneratePdf.bat live in the JasperPrinting folder, and the
			// compiled Jasper reports live in JasperFilesPath.
			var appFolder = Path.Combine(Program.AppDataPath, "JasperPrinting");
			
			// Generate the PDF content
			var templateFile = Path.Combine(appFolder, templateFilename);
			jasperFilename = Path.Combine(JasperFilesPath, jasperFilename);
			
			// The report is checked before any file is written. The template itself is not
			// checked, so a missing template surfaces as an IOException below.
			if (!File.Exists(jasperFilename))
			{
				error = $"Jasper file not found: {jasperFilename}";
				return string.Empty;
			}

			try
			{
				var sb = new System.Text.StringBuilder();
				using (var reader = new StreamReader(templateFile))
				{
					string oneLine;
					while ((oneLine = reader.ReadLine()) != null)
					{
						// Fill in token
						var keys = param.Keys.ToList();
						foreach (var key in keys)
						{
							if (oneLine.Contains(key))
							{
								// Values are escaped because they are inserted into XML. A
								// customer name containing "&" becomes "&amp;".
								var val = System.Security.SecurityElement.Escape(param[key]);
								oneLine = oneLine.Replace("{{" + key + "}}", val);
							}
						}

						sb.AppendLine(oneLine);
					}
				}
				
				// Strip off any unneeded tokens
				var cleanedText = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\{\{.*?\}\}", string.Empty);
				
				// Generate input.xml
				templateFile = Path.Combine(appFolder, "input.xml");
				using (StreamWriter file = new StreamWriter(templateFile))
				{
					file.Write(cleanedText);
				}

				// Ready to call the script
				templateFile = Path.Combine(appFolder, "GeneratePdf.bat");
				
				// Output docket in a separate folder
				if (!Directory.Exists(outputFile))
				{
					Directory.CreateDirectory(outputFolder);
				}
				outputFile = Path.Combine(outputFolder, outputFile);
				// Both paths are quoted so folders containing spaces reach the script as single
				// arguments.
				var parameters = $"\"{jasperFilename}\" \"{outputFile}\"";
				
				GenLib.Utils.AutoRunScript.CallBatchScript(templateFile, parameters, true);
				// The returned path is built here and is not checked for the generated PDF.
				return outputFile;
			}
			catch (IOException exception)
			{
				error = $"Error occured when generating PDF file: {exception.Message}";
				GenLib.Utils.Logger.Error(LogSource, error);
			}

			return string.Empty;
		}
	}
}
