/*
 * Exercises the docket path of WeighbridgeModule end to end. It logs on with the settings that
 * WeighbridgeModule.Program reads from the running program's config file, then loads container
 * types, waste types, vendors and prices into the session. Next it builds a ticket with a trailer
 * and one sub-ticket, a customer and a driver. These go to DocketPdfBuilder, which returns a PDF
 * path or "" together with an error text. The docket is printed only when it was made. The exit
 * code is 0 only when both PDFs were made; a print failure is reported but does not change it.
 */
using System;
using GenLib.Periphery.Scale;
using WeighbridgeModule;
using WeighbridgeModule.JasperPrinting;
using WeighbridgeModule.Model;

namespace DocketExample
{
    /// <summary>
    /// Logs on to the weighbridge server, makes the docket PDF of a ticket (a truck with an
    /// enabled trailer and one sub-ticket), prints it, and makes an overweight notice.
    /// Usage: DocketExample.exe PRINTER_NAME
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: DocketExample.exe PRINTER_NAME");
                return 1;
            }
            // A static of WeighbridgeModule.Program, filled from the appSettings of this example's
            // own .exe.config.
            var settings = WeighbridgeModule.Program.Settings;
            // A refused log-on is not caught here and ends the process with the exception.
            var session = Session.LogOn(settings.ServiceUrl, settings.UserName, settings.Password);
            session.LoadContainerTypes(true);
            session.LoadWasteTypes(true);
            session.LoadVendors(true);
            session.LoadPrices();

            var now = DateTime.Now;
            // Truck net is 24000 − 9000 = 15000 kg, and trailer net is 12000 − 5000 = 7000 kg. The
            // charges add up as 2650.5 + 265.05 tax = 2915.55. The payment of 3025.55 equals
            // 2915.55 plus the sub-ticket's 110. The comment contains & and <, characters that XML
            // must escape.
            var ticket = new Ticket
            {
                TicketNumber = "T1001", Status = TicketStatus.Completed, SplitWeightType = TicketSplitWeightType.TruckAndTrailer, GenerationTime = now, BookingNum = "B1001", PONumber = "PO-77",
                Comment = "Mixed waste & <rubble>", CustomerNumber = 5001, SubLocationId = "007", WasteType = "GW",
                ContainerType = "SKIP6", TruckNumber = "T100", TruckPlateNumber = "ABC123", HaulerNumber = 101,
                BillingUnitType = TicketBillingType.PerTonne, BillingUnit = "t", BillingRate = 120.5m, BillingMinWeight = 0.5,
                WeightIn = Kg(24000), WeightInTime = now.AddMinutes(-40), WeightOut = Kg(9000), WeightOutTime = now.AddMinutes(-5),
                WeightGross = Kg(24000), WeightGrossTime = now.AddMinutes(-40), WeightTare = Kg(9000), WeightTareTime = now.AddMinutes(-5),
                TrailerTicket = new TrailerTicket
                {
                    Enabled = true, WeightIn = Kg(12000), WeightInTime = now.AddMinutes(-38), WeightOut = Kg(5000), WeightOutTime = now.AddMinutes(-3),
                    WeightGross = Kg(12000), WeightGrossTime = now.AddMinutes(-38), WeightTare = Kg(5000), WeightTareTime = now.AddMinutes(-3),
                    WeightTareSource = TicketWeightSource.ManualInput
                },
                EmbeddedRate = new BillingInfo { SwingRateEnabled = true, SwingRatePerM3 = 30m, SwingDensity = 0.25, SwingRateExcessPerTonne = 150m },
                TotalChargeExcTax = 2650.5m, Tax = 265.05m, TotalChargeIncTax = 2915.55m, PaidBy = "Account", PaymentAmount = 3025.55m, CardPayment = 3025.55m
            };
            // Billed by quantity: 3 units, 100 + 10 tax = 110 including tax.
            ticket.SubTickets.Add(new Ticket
            {
                TicketNumber = "T1001-1", WasteType = "GRN", BillingUnitType = TicketBillingType.Quantity, BillingUnit = "each", Quantity = 3,
                QuantityUpdatedTime = now, TotalChargeExcTax = 100m, Tax = 10m, TotalChargeIncTax = 110m
            });
            var customer = new Customer { CustomerNumber = 5001, Name = "Smith & Sons", AddressLine1 = "1 Main St", City = "Riverside", TermsCode = "C30" };
            var driver = new ExtDriver
            {
                Id = 42, FullName = "Alex Driver", Company = "Acme Haulage", Mobile = "0400 000 000",
                LatestInduction = new ExtDriverInduction { OffencesByLevel = new[] { 1, 0, 0, 0, 0 } }
            };

            // An empty string means failure, and error then holds the reason.
            var docket = DocketPdfBuilder.CreatePdf(session, ticket, customer, driver, "Docket.jrxml", out var error);
            Console.WriteLine(docket != "" ? $"Docket: {docket}" : $"Docket failed: {error}");
            if (docket != "")
            {
                // Print gives null on success and a message otherwise, so null is shown as "done".
                Console.WriteLine($"Printing on \"{args[0]}\": {DocketPrinter.Print(docket, args[0]) ?? "done"}");
            }

            // Weight is 46500 kg against a limit of 42.5 t (42500 kg), which is 4000 kg over.
            var offence = new ExtDriverOffence
            {
                Driver = driver, OverweightType = "Gross", Weight = Kg(46500), MaxWeight = new WeightData(42.5f, UnitOfMessure.Tonnes),
                SiteNum = 12, TruckNum = "T100", TrailerID = "TR1", Time = now
            };
            // Reuses the error variable, so a docket error is overwritten here.
            var notice = DocketPdfBuilder.CreatePdfForOverweightNotice(offence, "OverweightNotice.jrxml", out error);
            Console.WriteLine(notice != "" ? $"Overweight notice: {notice}" : $"Overweight notice failed: {error}");
            return docket != "" && notice != "" ? 0 : 2;
        }

        /// <summary>
        /// Shorthand for a kilogram weight, used for every weight in the ticket.
        /// </summary>
        static WeightData Kg(float value)
        {
            return new WeightData(value, UnitOfMessure.Kilograms);
        }
    }
}
