/*
 * Runs as a Windows service that, on start and then on a fixed interval, reads LR numbers from the
 * database, queries an HTTP tracking API for each, and writes the answers back through stored
 * procedures. A timer callback drives GetTrackingData, which gets the LR list from
 * usp_InsertLogisticsTrackingData in DataShow mode. For each number it fetches the header records
 * (written in Main mode) and then the detail rows (written in Detail mode). After every number has
 * been tried, usp_Logistics_Tracking_Update is called once. Failures are written to the Windows
 * event log, and the classes at the end shape the JSON replies.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LogisticsTrackingService
{
    internal static class Program
    {
        /// <summary>
        /// ServiceBase.Run blocks while the service control manager drives OnStart and OnStop, so
        /// this entry point is meant for launch as an installed service.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new LogisticsService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

    public partial class LogisticsService : ServiceBase
    {
        /// <summary>
        /// Held in a field so the timer stays referenced for the life of the service; OnStop uses
        /// it to halt further callbacks.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Both settings are read when the instance is constructed, so a missing OBSATOR entry
        /// throws here, from the null ConnectionStrings lookup, before OnStart runs, while a
        /// missing TrackingApiUrl only leaves the field null.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["OBSATOR"].ConnectionString;
        private readonly string trackingApiUrl = ConfigurationManager.AppSettings["TrackingApiUrl"];
        /// <summary>
        /// 21600000 ms is 6 × 60 × 60 × 1000; it is the timer period and the only scheduling value.
        /// </summary>
        private readonly int intervalMilliseconds = 21600000; // Execute every 6 hours
        public LogisticsService()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // A due time of TimeSpan.Zero makes the first run start at once on a thread-pool
            // thread, then once every period. The lambda is async void, so OnStart does not wait
            // for the run; GetTrackingData catches all exceptions, so none escape the callback.
            timer = new Timer(async (e) => await GetTrackingData(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMilliseconds));
        }
        /// <summary>
        /// Starts the same timer the service host would, so the class can run outside the service
        /// control manager; OnStart ignores args, so null is accepted.
        /// </summary>
        public void onDebug()
        {
            OnStart(null);
        }
        protected override void OnStop()
        {
            // Timeout.Infinite stops future callbacks but does not cancel a run already in
            // progress; the null check covers a stop before OnStart created the timer.
            timer?.Change(Timeout.Infinite, 0);
        }
        /// <summary>
        /// The DataShow call sends every parameter that the Main and Detail calls use, all blank,
        /// and expects a result set with an Lr_No column. This connection stays open for the whole
        /// loop, while each LR number's API work opens its own connections.
        /// </summary>
        protected async Task GetTrackingData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand("usp_InsertLogisticsTrackingData", conn))
                    {
                        command.Parameters.AddWithValue("@CNNO", "");
                        command.Parameters.AddWithValue("@CNDATE", "");
                        command.Parameters.AddWithValue("@CN_WEIGHT", "");
                        command.Parameters.AddWithValue("@STATUS", "");
                        command.Parameters.AddWithValue("@INVNO", "");
                        command.Parameters.AddWithValue("@LR_No", "");
                        command.Parameters.AddWithValue("@Type", "");
                        command.Parameters.AddWithValue("@Booking_Date", "");
                        command.Parameters.AddWithValue("@Out_Date", "");
                        command.Parameters.AddWithValue("@Source", "");
                        command.Parameters.AddWithValue("@Destination", "");
                        command.Parameters.AddWithValue("@Arrival_Entry", "");
                        command.Parameters.AddWithValue("@Delivery_Date", "");
                        command.Parameters.AddWithValue("@Transit_Status", "");
                        command.Parameters.AddWithValue("@CommandType", "DataShow");
                        command.CommandType = CommandType.StoredProcedure;
                        using (SqlDataAdapter da = new SqlDataAdapter(command))
                        {
                            // Zero means no command timeout, so a slow procedure holds this run
                            // until it finishes.
                            command.CommandTimeout = 0;
                            await conn.OpenAsync();
                            DataTable dt = new DataTable();
                            // Fill is synchronous and loads every row into memory before the first
                            // API call starts.
                            da.Fill(dt);
                            // With no rows, the summary procedure is not called for this run.
                            if (dt.Rows.Count > 0)
                            {
                                foreach (DataRow Data in dt.Rows)
                                {
                                    string LR_No = Data["Lr_No"].ToString();
                                    // Each LR number has its own try, so one failed HTTP call,
                                    // JSON parse or insert is logged and the loop moves on to the
                                    // next number.
                                    try
                                    {
                                        await ProcessTrackingData(LR_No);
                                    }
                                    catch (Exception ex)
                                    {
                                        EventLog.WriteEntry("LogisticsTracking", ex.ToString(), EventLogEntryType.Error);
                                    }
                                }
                                // Runs once after every number has been attempted, whether or not
                                // some failed; an exception here falls to the outer catch.
                                await UpdateTrackingData();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches connection, DataShow and summary-update failures; the run ends and the
                // timer fires again at the next period.
                EventLog.WriteEntry("LogisticsTracking", ex.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Header first, then detail; if the header step throws, the detail request for that number
        /// is skipped and the exception reaches the per-row catch in GetTrackingData.
        /// </summary>
        private async Task ProcessTrackingData(string LR_No)
        {
            await GetTrackingDataFromAPI(LR_No);
            await GetTrackingDetailFromAPI(LR_No);
        }
        private async Task GetTrackingDataFromAPI(string LR_No)
        {
            // The setting is concatenated as is and the LR number is inserted unescaped, so the
            // setting must already end with its path separator; LR 12345 gives the setting
            // followed by cn_enquiry.php?cn_no=12345.
            string url = trackingApiUrl + "cn_enquiry.php?cn_no=" + LR_No;
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(url);

                // Non-success status codes and empty bodies are skipped without logging; malformed
                // JSON throws from DeserializeObject and propagates to the caller.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(content))
                    {
                        TrackingResponse trackingResponse = JsonConvert.DeserializeObject<TrackingResponse>(content);

                        // A missing cn_enquiry array is skipped; an empty one still reaches
                        // UpdateTrackingTable and inserts nothing.
                        if (trackingResponse != null && trackingResponse.cn_enquiry != null)
                        {
                            await UpdateTrackingTable(trackingResponse.cn_enquiry);
                        }
                    }
                }
            }
        }

        private async Task GetTrackingDetailFromAPI(string LR_No)
        {
            // Built the same way as the header URL, with a different script name.
            string url = trackingApiUrl + "cn_enquiry_detail03012019.php?cn_no=" + LR_No;
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(content))
                    {
                        TrackingDetailResponse trackingDetailResponse = JsonConvert.DeserializeObject<TrackingDetailResponse>(content);

                        // Unlike the header path, an empty detail list is skipped here. LR_No is
                        // passed along because the detail records carry no number of their own.
                        if (trackingDetailResponse != null && trackingDetailResponse.cn_enquiry_detail != null && trackingDetailResponse.cn_enquiry_detail.Any())
                        {
                            await UpdateTrackingDetailTable(trackingDetailResponse.cn_enquiry_detail, LR_No);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes each header record as its own Main call on one shared connection. No record has
        /// its own catch, so the first failing record ends the loop and the exception reaches the
        /// per-row catch in GetTrackingData.
        /// </summary>
        private async Task UpdateTrackingTable(List<TrackingData> trackingDataList)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (var data in trackingDataList)
                {
                    using (SqlCommand command = new SqlCommand("usp_InsertLogisticsTrackingData", conn))
                    {
                        command.Parameters.AddWithValue("@CNNO", data.CNNO);
                        // Date and weight arrive as strings and are parsed with the current
                        // culture; text that does not parse is sent as DBNull. For example,
                        // CN_WEIGHT "12.5" becomes the decimal 12.5 and an empty string becomes
                        // NULL.
                        command.Parameters.AddWithValue("@CNDATE", DateTime.TryParse(data.CNDATE, out DateTime cnDate) ? cnDate : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@CN_WEIGHT", decimal.TryParse(data.CN_WEIGHT, out decimal cnWeight) ? cnWeight : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@STATUS", data.STATUS);
                        command.Parameters.AddWithValue("@INVNO", data.INVNO);
                        // The detail-only parameters are sent blank, keeping the same fifteen
                        // parameter names that the DataShow and Detail calls send.
                        command.Parameters.AddWithValue("@LR_No", "");
                        command.Parameters.AddWithValue("@Type", "");
                        command.Parameters.AddWithValue("@Booking_Date", "");
                        command.Parameters.AddWithValue("@Out_Date", "");
                        command.Parameters.AddWithValue("@Source", "");
                        command.Parameters.AddWithValue("@Destination", "");
                        command.Parameters.AddWithValue("@Arrival_Entry", "");
                        command.Parameters.AddWithValue("@Delivery_Date", "");
                        command.Parameters.AddWithValue("@Transit_Status", "");
                        command.Parameters.AddWithValue("@CommandType", "Main");
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 0;
                        await command.ExecuteNonQueryAsync();
                    }
                }
                conn.Close();
            }
        }
        /// <summary>
        /// Unlike the header writer, each record has its own try, so a failed insert is logged and
        /// the remaining detail rows are still written.
        /// </summary>
        private async Task UpdateTrackingDetailTable(List<TrackingDetailData> trackingDetailDataList, string LR_No)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (var data in trackingDetailDataList)
                {
                    try
                    {
                        using (SqlCommand command = new SqlCommand("usp_InsertLogisticsTrackingData", conn))
                        {
                            command.Parameters.AddWithValue("@CNNO", "");
                            command.Parameters.AddWithValue("@CNDATE", "");
                            command.Parameters.AddWithValue("@CN_WEIGHT", "");
                            command.Parameters.AddWithValue("@STATUS", "");
                            command.Parameters.AddWithValue("@INVNO", "");
                            command.Parameters.AddWithValue("@LR_No", LR_No);
                            // Null strings become empty strings, but null dates become DBNull, so
                            // a date the converter left null is sent as NULL and not as a blank
                            // string.
                            command.Parameters.AddWithValue("@Type", data.TYPE ?? "");
                            command.Parameters.AddWithValue("@Booking_Date", data.BOOKING_DATE1 ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Out_Date", data.OUT_DATE ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Source", data.SOURCE ?? "");
                            command.Parameters.AddWithValue("@Destination", data.DESTINATION ?? "");
                            command.Parameters.AddWithValue("@Arrival_Entry", data.ARRIVAL_ENTRY ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Delivery_Date", data.DEL_DATE ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Transit_Status", data.CN_TRANSIT_STATUS ?? "");
                            command.Parameters.AddWithValue("@CommandType", "Detail");
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandTimeout = 0;
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("LogisticsTracking", ex.ToString(), EventLogEntryType.Error);
                    }
                }
                conn.Close();
            }
        }
        /// <summary>
        /// Runs once per run, after every LR number has been processed, with every parameter sent
        /// blank.
        /// </summary>
        private async Task UpdateTrackingData()
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (SqlCommand command = new SqlCommand("usp_Logistics_Tracking_Update", conn))
                {
                    command.Parameters.AddWithValue("@LRNoIn", "");
                    command.Parameters.AddWithValue("@InvoicNoIn", "");
                    command.Parameters.AddWithValue("@DeliveryStatusIn", "");
                    command.Parameters.AddWithValue("@DeliveryDateIn", "");
                    command.Parameters.AddWithValue("@Type", "");
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = 0;
                    await command.ExecuteNonQueryAsync();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Disposes the designer container when called with disposing set to true, then lets
        /// ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Json.NET matches property names to JSON keys, ignoring case, so cn_enquiry and the other
    /// property names must keep the API's key names.
    /// </summary>
    public class TrackingResponse
    {
        public List<TrackingData> cn_enquiry { get; set; }
    }

    /// <summary>
    /// Every field stays a string; UpdateTrackingTable parses date and weight itself, so bad values
    /// become NULL instead of failing deserialization.
    /// </summary>
    public class TrackingData
    {
        public string CNNO { get; set; }
        public string CNDATE { get; set; }
        public string CN_WEIGHT { get; set; }
        public string STATUS { get; set; }
        public string INVNO { get; set; }
    }

    public class TrackingDetailResponse
    {
        public List<TrackingDetailData> cn_enquiry_detail { get; set; }
    }

    /// <summary>
    /// The date fields go through NullableDateTimeConverter, so one unparseable date fails
    /// deserialization of the whole detail response for that LR number.
    /// </summary>
    public class TrackingDetailData
    {
        public string TYPE { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? BOOKING_DATE1 { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? OUT_DATE { get; set; }
        public string SOURCE { get; set; }
        public string DESTINATION { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? ARRIVAL_ENTRY { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? DEL_DATE { get; set; }
        public string CN_TRANSIT_STATUS { get; set; }
    }

    /// <summary>
    /// Null tokens and empty strings map to null. A Date token, which Json.NET may already have
    /// produced from a date-like string, is turned back into text and parsed again with the current
    /// culture. Text that does not parse, such as "pending", throws JsonSerializationException, as
    /// do numbers, booleans and other tokens.
    /// </summary>
    public class NullableDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType == JsonToken.Date || reader.TokenType == JsonToken.String)
            {
                if (string.IsNullOrEmpty(reader.Value?.ToString())) return null;
                if (DateTime.TryParse(reader.Value.ToString(), out DateTime dt))
                    return dt;
                else
                    throw new JsonSerializationException($"Unable to parse '{reader.Value}' to Nullable<DateTime>.");
            }
            throw new JsonSerializationException($"Unexpected token type '{reader.TokenType}' when parsing nullable DateTime.");
        }

        /// <summary>
        /// Mirrors ReadJson: a value that is present is written as a date, and a missing one as
        /// JSON null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value.HasValue)
                writer.WriteValue(value.Value);
            else
                writer.WriteNull();
        }
    }
}
