using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GenLib.Periphery.Scale;
using WeighbridgeModule;
using WeighbridgeModule.JasperPrinting;
using WeighbridgeModule.Model;
using Xunit;

namespace Tests
{
    public class DocketTests : IDisposable
    {
        readonly WeighbridgeServer m_server = new WeighbridgeServer();
        readonly Session m_session;
        readonly DateTime m_now = new DateTime(2026, 12, 1, 10, 0, 0);

        public DocketTests()
        {
            m_session = m_server.Start();
            m_session.LoadContainerTypes(true);
            m_session.LoadWasteTypes(true);
            m_session.LoadVendors(true);
            m_session.LoadPrices();
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        static WeightData Kg(float value) => new WeightData(value, UnitOfMessure.Kilograms);

        Ticket MakeTicket()
        {
            var ticket = new Ticket
            {
                TicketNumber = "T1001", GenerationTime = m_now, Comment = "Mixed & <rubble>", SubLocationId = "007", WasteType = "gw",
                ContainerType = "SKIP6", BillingUnit = "t", TotalChargeExcTax = 2650.5m,
                WeightIn = Kg(24000), WeightInTime = m_now.AddMinutes(-40), WeightOut = Kg(9000), WeightOutTime = m_now.AddMinutes(-5),
                WeightGross = Kg(24000), WeightGrossTime = m_now.AddMinutes(-40), WeightTare = Kg(9000), WeightTareTime = m_now.AddMinutes(-5),
                TrailerTicket = new TrailerTicket
                {
                    Enabled = true, WeightIn = Kg(12000), WeightInTime = m_now.AddMinutes(-45), WeightOut = Kg(5000), WeightOutTime = m_now.AddMinutes(-3),
                    WeightGross = Kg(12000), WeightGrossTime = m_now.AddMinutes(-38), WeightTare = Kg(5000), WeightTareTime = m_now.AddMinutes(-3),
                    WeightTareSource = TicketWeightSource.ManualInput
                }
            };
            ticket.SubTickets.Add(new Ticket { TicketNumber = "T1001-1", WasteType = "GRN", BillingUnitType = TicketBillingType.Quantity, BillingUnit = "each", Quantity = 3, TotalChargeExcTax = 100m });
            return ticket;
        }

        static Customer MakeCustomer() => new Customer { Name = "Smith & Sons", City = "Riverside", TermsCode = "c30" };

        static string Local(DateTime time) => $"{time.ToShortDateString()} {time.ToShortTimeString()}";

        /// <summary>The values the last PDF was made from, from input.xml.</summary>
        static Dictionary<string, string> Input()
        {
            var file = Path.Combine(Program.AppDataPath, "JasperPrinting", "input.xml");
            return XDocument.Load(file).Descendants().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value);
        }

        Dictionary<string, string> Docket(Ticket ticket, Customer customer = null, ExtDriver driver = null)
        {
            string error;
            Assert.NotEqual("", DocketPdfBuilder.CreatePdf(m_session, ticket, customer, driver, "Docket.jrxml", out error));
            Assert.Null(error);
            return Input();
        }

        static string Run(string tool, string arguments)
        {
            var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
                return process.StandardOutput.ReadToEnd();
        }

        static int PageCount(string pdf) => int.Parse(Run("pdfinfo", $"\"{pdf}\"").Split('\n').First(l => l.StartsWith("Pages:")).Substring(6).Trim());

        [Fact]
        public void DocketPdfHoldsTheTicketsValues()
        {
            var before = DateTime.Now.AddSeconds(-1);
            var driver = new ExtDriver { Id = 42, FullName = "Alex Driver" };
            var pdf = DocketPdfBuilder.CreatePdf(m_session, MakeTicket(), MakeCustomer(), driver, "Docket.jrxml", out var error);
            Assert.Null(error);
            pdf = pdf.Replace('\\', '/');
            Assert.Equal(Path.Combine(Program.AppDataPath, "Dockets"), Path.GetDirectoryName(pdf));
            var time = DateTime.ParseExact(Path.GetFileName(pdf), "'Docket_T1001_'yyyy-MM-dd_HH-mm-ss'.pdf'", null);
            Assert.InRange(time, before, DateTime.Now);

            var text = Run("pdftotext", $"-layout \"{pdf}\" -");
            foreach (var line in new[] { "truck_gross_weight: 24.00 t", "trailer_1_tare_weight_is_manual: True", "gross_weight: 36.00 t",
                "tare_weight: 14.00 t", "tonnage: 22.00 t", $"gross_datetime: {Local(m_now.AddMinutes(-38))}", $"first_weight_datetime: {Local(m_now.AddMinutes(-45))}",
                "tare_weight_is_manual: True", "cust_name: Smith & Sons", "cust_terms_code: C30", "cust_terms_desc: 30 days credit",
                "Comment: Mixed & <rubble>", "waste_type: General waste", "sub_location_name: North Transfer", "extra_item_count: 1",
                "extra01_tonnage: 3", "extra01_waste_type: GRN", $"total_charge: {2750.5m:C}", "scale_site_name: Test Site",
                "scale_site_number: 12", "driver_name: Alex Driver", "operator: operator" })
                Assert.Contains(line + "\n", text);
        }

        [Fact]
        public void TicketWithoutTrailerCustomerOrDriverShowsItsOwnValues()
        {
            var ticket = MakeTicket();
            ticket.TrailerTicket.Enabled = false;
            ticket.WeightOutTime = null;
            var values = Docket(ticket);
            Assert.Equal("", values["trailer_1_gross_weight"]);
            Assert.Equal("24.00 t", values["truck_gross_weight"]);
            Assert.Equal("24.00 t", values["gross_weight"]);
            Assert.Equal("15.00 t", values["tonnage"]);
            Assert.Equal("N/A", values["second_weight_datetime"]);
            Assert.Equal("False", values["tare_weight_is_manual"]);
            Assert.Equal(new[] { "N/A", "N/A", "", "N/A", "N/A" }, new[] { "cust_name", "cust_city", "cust_terms_code", "cust_terms_desc", "driver_name" }.Select(k => values[k]));

            // A null truck time is never replaced by the trailer's.
            ticket.TrailerTicket.Enabled = true;
            Assert.Equal("N/A", Docket(ticket)["second_weight_datetime"]);

            // Unfilled tokens on either side of a filled one are stripped alone.
            var template = Path.Combine(Program.AppDataPath, "JasperPrinting", "Template.xml");
            var original = File.ReadAllText(template);
            try
            {
                File.WriteAllText(template, original.Replace("</docket>", "<both>{{none_a}}{{ticket_number}}{{none_b}}</both></docket>"));
                Assert.Equal("T1001", Docket(ticket)["both"]);
            }
            finally
            {
                File.WriteAllText(template, original);
            }
        }

        [Fact]
        public void QuantityAndVolumeBillingShowTheAmount()
        {
            var ticket = MakeTicket();
            ticket.BillingUnitType = TicketBillingType.Quantity;
            ticket.BillingUnit = "each";
            ticket.Quantity = 4;
            ticket.QuantityUpdatedTime = m_now;
            var values = Docket(ticket);
            Assert.Equal(new[] { "4", "4", "4", "each", Local(m_now), "36.00 t" },
                new[] { "tonnage", "weight", "Quantity", "billing_unit", "tare_datetime", "gross_weight" }.Select(k => values[k]));

            ticket.BillingUnitType = TicketBillingType.Volume;
            ticket.BillingUnit = "m3";
            ticket.VolumeAmount = 12.5m;
            values = Docket(ticket);
            Assert.Equal(new[] { "12.5 m3", "12.5 m3", "12.5", "m3" }, new[] { "tonnage", "weight", "Volume", "billing_unit" }.Select(k => values[k]));

            ticket.BillingUnitType = TicketBillingType.PerTonne;
            ticket.BillingUnit = "kg";
            values = Docket(ticket);
            Assert.Equal(new[] { "22000 kg", "kg" }, new[] { "tonnage", "billing_unit" }.Select(k => values[k]));
        }

        [Fact]
        public void SwingRateFieldsFollowTheEmbeddedRate()
        {
            var ticket = MakeTicket();
            Assert.Equal("", Docket(ticket)["swing_rate_enabled"]);

            ticket.EmbeddedRate = new BillingInfo { SwingRateEnabled = true, SwingRatePerM3 = 30m, SwingDensity = 0.25, SwingRateExcessPerTonne = 150m };
            var values = Docket(ticket);
            Assert.Equal(new[] { "True", "0.25", "3.667", "6.0", "Excess weight", $"{30m:C}" },
                new[] { "swing_rate_enabled", "swing_rate_density", "density", "container_volume", "swing_rate_name", "swing_rate_per_m3" }.Select(k => values[k]));

            ticket.ContainerType = "NONE";
            values = Docket(ticket);
            Assert.Equal("False", values["swing_rate_enabled"]);
            Assert.Equal("", values["swing_rate_name"]);

            // Without a session the swing rate is not resolved, and its fields print blank.
            Assert.NotEqual("", DocketPdfBuilder.CreatePdf(null, ticket, null, null, "Docket.jrxml", out var error));
            Assert.Null(error);
            Assert.Equal(new[] { "", "N/A" }, new[] { "swing_rate_enabled", "operator" }.Select(k => Input()[k]));
        }

        [Fact]
        public void MissingReportFileGivesNoPdfAndTheError()
        {
            Assert.Equal("", DocketPdfBuilder.CreatePdf(m_session, MakeTicket(), null, null, "Missing.jrxml", out var error));
            Assert.Equal($"Jasper file not found: {Path.Combine(Program.AppDataPath, "JasperFiles", "Missing.jrxml")}", error);
        }

        [Fact]
        public void OverweightNoticeShowsTheOffence()
        {
            var offence = new ExtDriverOffence
            {
                Driver = new ExtDriver { FullName = "Alex Driver" }, OverweightType = "Gross", Weight = Kg(46500),
                MaxWeight = new WeightData(42.5f, UnitOfMessure.Tonnes), SiteNum = 12, TruckNum = "T100", Time = m_now
            };
            var pdf = DocketPdfBuilder.CreatePdfForOverweightNotice(offence, "OverweightNotice.jrxml", out var error);
            Assert.Null(error);
            Assert.Equal(Path.Combine(Program.AppDataPath, "OverweightNotice", "Overweight_T100_2026-12-01_10-00-00.pdf"), pdf.Replace('\\', '/'));
            Assert.Equal(1, PageCount(pdf.Replace('\\', '/')));
            var values = Input();
            Assert.Equal(new[] { "-1", "-1", "5", "0.05", "3", "1", "0", "46500 kg", "42500 kg", "4000 kg", (4000 / 42500.0).ToString() },
                new[] { "current_offence_count_level_1", "current_offence_count_level_5", "offence_level_count", "offence_max_over_percent_level_1",
                    "offence_allowed_level_1", "offence_max_over_percent_level_5", "offence_allowed_level_5", "gross_weight", "max_weight", "over_weight", "over_percent_num" }.Select(k => values[k]));

            offence.Driver.LatestInduction = new ExtDriverInduction { OffencesByLevel = new[] { 2, 1, 0 } };
            DocketPdfBuilder.CreatePdfForOverweightNotice(offence, "OverweightNotice.jrxml", out error);
            values = Input();
            Assert.Equal(new[] { "2", "0", "" }, new[] { "current_offence_count_level_1", "current_offence_count_level_3", "current_offence_count_level_4" }.Select(k => values[k]));
        }

        [Fact]
        public void DocketPrintsEveryPageOnThePrinter()
        {
            var pdf = DocketPdfBuilder.CreatePdf(m_session, MakeTicket(), MakeCustomer(), null, "Docket.jrxml", out var error).Replace('\\', '/');
            var printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            var before = Directory.Exists(printed) ? Directory.GetFiles(printed).Length : 0;

            Assert.Null(DocketPrinter.Print(pdf, "PDF"));
            Assert.True(Ui.PumpUntil(() => Directory.Exists(printed) && Directory.GetFiles(printed).Length > before, 30000));
            var output = new DirectoryInfo(printed).GetFiles().OrderBy(f => f.LastWriteTime).Last().FullName;
            Assert.True(Ui.PumpUntil(() => Run("pdfinfo", $"\"{output}\"").Contains("Pages:"), 10000));
            Assert.Equal(PageCount(pdf), PageCount(output));
            Assert.True(PageCount(pdf) > 1);

            Assert.StartsWith("Error occured when printing docket: ", DocketPrinter.Print(pdf, "NoSuchPrinter"));
        }
    }
}
