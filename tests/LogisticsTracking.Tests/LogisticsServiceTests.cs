/*
 * Exercises LogisticsService against the SQL and tracking servers that the static constructor
 * starts once for the whole class. One test starts the service with onDebug, polls the database
 * until a known LR gets a delivery date, and then checks the stored tracking, detail and dispatch
 * rows. Another calls the stored procedures directly to check that repeated inserts keep one row
 * and that the DataShow listing leaves out an updated LR. Two more check date parsing of the
 * tracking JSON and that the installer's service name matches the service. Query and Rows carry
 * all database access, and the two data tests share one database, kept apart by their LR number
 * ranges.
 */
using LogisticsTrackingService;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace LogisticsTracking.Tests
{
    public class LogisticsServiceTests
    {
        /// <summary>
        /// These names are sent on every call to the insert procedure, and Query gives an empty
        /// string to each name a test does not set.
        /// </summary>
        private const string InsertParameters = "@CNNO @CNDATE @CN_WEIGHT @STATUS @INVNO @LR_No @Type @Booking_Date @Out_Date @Source @Destination @Arrival_Entry @Delivery_Date @Transit_Status @CommandType";

        static LogisticsServiceTests()
        {
            // Runs once before the class is first used, since calling Start again would bind the
            // same ports a second time.
            Stubs.Program.Start();
        }

        [Fact]
        public void SyncStoresKnownConsignmentsAndMarksDeliveredLRs()
        {
            var service = new LogisticsService();
            service.onDebug();
            var watch = Stopwatch.StartNew();
            // Waits up to 30 seconds, checking every 200 ms. Rows returns an empty string both
            // when the row is missing and when its date is null, so either case keeps the loop
            // waiting.
            while (Rows("SELECT Delivery_Date FROM Logistics_Dispatch WHERE LR_No = '5012345'") == "" && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(200);
            service.Stop();
            Assert.Equal("5012345,2026-12-01 00:00:00,125.5,DELIVERED; 5012346,2026-12-08 00:00:00,40,IN TRANSIT; 5012347,,,BOOKED",
                Rows("SELECT CNNO, CNDATE, CN_WEIGHT, STATUS FROM Logistics_Tracking WHERE CNNO LIKE '50%' ORDER BY CNNO"));
            Assert.Equal("5012345,BOOKING,JAIPUR,; 5012345,DELIVERY,AJMER,2026-12-03 11:00:00; 5012346,BOOKING,PUNE,; 5012347,BOOKING,AGRA,",
                Rows("SELECT LR_No, Type, Destination, Delivery_Date FROM Logistics_Tracking_Detail WHERE LR_No LIKE '50%' ORDER BY LR_No, Type"));
            Assert.Equal("5012345,DELIVERED,2026-12-03 11:00:00; 5012346,IN TRANSIT,; 5012347,BOOKED,; 5012348,,; 5099999,,",
                Rows("SELECT LR_No, Delivery_Status, Delivery_Date FROM Logistics_Dispatch WHERE LR_No LIKE '50%' ORDER BY LR_No"));
        }

        [Fact]
        public void SecondSyncKeepsOneTrackingRowAndDataShowDropsDeliveredLRs()
        {
            Rows("INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('7000001', 'INV-7001'); INSERT INTO Logistics_Dispatch (LR_No, Invoice_No) VALUES ('7000002', 'INV-7002')");
            // Inserting the same CNNO twice lets the single-value assertion below catch a
            // duplicate row, because two rows would be joined as two values.
            Query("usp_InsertLogisticsTrackingData", InsertParameters, ("@CNNO", "7000001"), ("@CNDATE", DateTime.Today), ("@CN_WEIGHT", 2.5m), ("@STATUS", "IN TRANSIT"), ("@CommandType", "Main"));
            Query("usp_InsertLogisticsTrackingData", InsertParameters, ("@CNNO", "7000001"), ("@CNDATE", DateTime.Today), ("@CN_WEIGHT", 2.5m), ("@STATUS", "DELIVERED"), ("@CommandType", "Main"));
            Query("usp_InsertLogisticsTrackingData", InsertParameters, ("@LR_No", "7000001"), ("@Type", "DELIVERY"), ("@Delivery_Date", DateTime.Today), ("@CommandType", "Detail"));
            Query("usp_InsertLogisticsTrackingData", InsertParameters, ("@LR_No", "7000002"), ("@Type", "DELIVERY"), ("@Delivery_Date", DateTime.Today), ("@CommandType", "Detail"));
            Query("usp_Logistics_Tracking_Update", "@LRNoIn @InvoicNoIn @DeliveryStatusIn @DeliveryDateIn @Type", ("@LRNoIn", "7000001"));
            Assert.Equal("DELIVERED", Rows("SELECT STATUS FROM Logistics_Tracking WHERE CNNO = '7000001'"));
            var listed = Query("usp_InsertLogisticsTrackingData", InsertParameters, ("@CommandType", "DataShow")).Rows.Cast<DataRow>().Select(r => r["LR_No"].ToString());
            Assert.DoesNotContain("7000001", listed);
            Assert.Contains("7000002", listed);
        }

        [Fact]
        public void TrackingDatesReadAsDatesOrNullAndRejectOtherText()
        {
            var legs = JsonConvert.DeserializeObject<TrackingDetailResponse>("{\"cn_enquiry_detail\":[{\"BOOKING_DATE1\":\"2026-12-01 10:15:00\",\"DEL_DATE\":null}]}").cn_enquiry_detail;
            Assert.Equal(new DateTime(2026, 12, 1, 10, 15, 0), legs[0].BOOKING_DATE1);
            Assert.Null(legs[0].DEL_DATE);
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<TrackingDetailResponse>("{\"cn_enquiry_detail\":[{\"OUT_DATE\":\"not a date\"}]}"));
        }

        [Fact]
        public void InstallerInstallsTheServiceThatLogisticsServiceNames()
        {
            // Single throws if the installer holds no ServiceInstaller or more than one.
            Assert.Equal(new LogisticsService().ServiceName, new Installer1().Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }

        private static DataTable Query(string sql, string parameters = null, params (string Name, object Value)[] values)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["OBSATOR"].ConnectionString))
            using (var command = new SqlCommand(sql, conn))
            {
                if (parameters != null)
                {
                    command.CommandType = CommandType.StoredProcedure;
                    foreach (string name in parameters.Split(' '))
                        command.Parameters.AddWithValue(name, values.FirstOrDefault(v => v.Name == name).Value ?? "");
                }
                var table = new DataTable();
                new SqlDataAdapter(command).Fill(table);
                return table;
            }
        }

        private static string Rows(string sql)
        {
            // Cells are joined with commas and rows with '; ', and DBNull cells print as empty
            // text, so a null cell leaves two commas side by side, as in 5012347,,,BOOKED.
            return string.Join("; ", Query(sql).Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }
    }
}
