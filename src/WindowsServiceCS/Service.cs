/*
 * Copies scanned PDF, corrected-PDF and TIFF folders from this machine to target folders, driven
 * by rows in a LogsScan table, and records each file copy in a file_coppy_log table. As a Windows
 * service it runs one pass of the three sync methods on a one-shot timer. In interactive mode it
 * instead loops over the same methods until Enter is pressed. Each sync method only picks rows
 * whose HardwareID equals this machine's MAC-derived id, copies the row's folder tree with
 * ProcessDirectory and ProcessFile, then sets that row's own done-marker column. Rows whose marker
 * stays null are picked up again on a later pass. Every step logs through WriteToFile to a per-day
 * text file.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using PetaPoco;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using WindowsServiceCS.Entities;
using System.Configuration.Install;
using System.Threading.Tasks;
using System.Management;
using System.Threading;


namespace WindowsServiceCS
{
    /// <summary>
    /// Service host for the sync job: the service entry points schedule passes, and the static
    /// methods do the database-driven copying, so both service and console modes share one copy
    /// path.
    /// </summary>
    public class Service : ServiceBase
    {
        // Tạo CancellationTokenSource và Task cho worker
        private CancellationTokenSource _cts;
        private Task _workerTask;
        private Timer _timer;
        /// <summary>
        /// One-shot timer that fires SchedularCallback; ScheduleService replaces it on every
        /// reschedule and OnStop disposes whatever instance is current.
        /// </summary>
        private Timer Schedular;
        /// <summary>
        /// Container created by InitializeComponent and released in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        // Khởi tạo
        public Service()
        {
            // InitializeComponent also assigns ServiceName, so it must run first; the assignment
            // below then overrides that value.
            InitializeComponent();
            // Must match the name Main looks up with ServiceController, or the already-running
            // check will never find this service.
            this.ServiceName = "Sync File Service";
            EventLog.Source = "Dong bo du lieu tu may Scan sang may Tong";
            EventLog.Log = "Application";

            // These flags only advertise capabilities to the service control manager; the class
            // overrides only OnStart and OnStop here.
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }
        /// <summary>
        /// Entry point for both modes: refuses to start when the named service is already Running,
        /// then hosts as a service or runs the console loop depending on
        /// Environment.UserInteractive.
        /// </summary>
        public static void Main(String[] args)
        {
            // Looks the service up by its display-independent name; Status throws
            // InvalidOperationException when no such service is installed, which the catch below
            // treats as "not running".
            ServiceController sc = new ServiceController("Sync File Service");
            try
            {
                // Only a Running status stops startup; any other state, such as Stopped or
                // StartPending, lets this process continue.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    Service.WriteToFile("Service is already running.");
                    return; // Nếu đã chạy, không cho chạy lại
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotImplementedException)
            {
                // Nếu service không tồn tại, tiếp tục bình thường
            }

            // The instance is created in both branches, but only the service branch uses it;
            // RunAsConsole is static and builds its own database and token.
            var me = new Service();
            // Processes started by the service control manager are non-interactive, so this is how
            // the same executable picks service hosting versus console mode.
            if (!Environment.UserInteractive)
                ServiceBase.Run(me); //Service run
            else
            {
                // Blocks the main thread until the console loop has been cancelled by Enter and
                // its current pass has finished.
                RunAsConsole().GetAwaiter().GetResult();

                Console.WriteLine("Now Sleeping - Hit <enter> to terminate.");
            }
        }
        /// <summary>
        /// Lat ma muc
        /// </summary>
        public static string GetMacAddressID()
        {
            try
            {
                // Queries WMI for every network adapter configuration; the first adapter whose
                // IPEnabled is true supplies the MAC address.
                ManagementClass oMClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection colMObj = oMClass.GetInstances();
                string sMAC = string.Empty;
                // Every returned object is disposed, including those after the first match,
                // because the loop keeps walking the collection once sMAC is set.
                foreach (ManagementObject objMO in colMObj)
                {
                    if (sMAC == string.Empty)
                    {
                        // IPEnabled is cast directly to bool, so an adapter that lacks the
                        // property would throw and fall into the catch below.
                        if ((bool)objMO["IPEnabled"] == true)
                            sMAC = objMO["MacAddress"].ToString();
                    }
                    objMO.Dispose();
                }
                // Strips the colons from the WMI form, e.g. "00:1A:2B:3C:4D:5E" becomes
                // "001A2B3C4D5E"; this string is the HardwareID that every LogsScan and
                // file_coppy_log query filters on.
                return sMAC.Replace(":", "");
            }
            catch (Exception ex)
            {
                // Any WMI failure is swallowed and a blank id is returned instead of an exception.
                return "";
            }
        }
        /// <summary>
        /// Console-mode loop: the same three-phase drain as RunSyncLoopAsync, run on a thread-pool
        /// task while the calling thread waits for Enter.
        /// </summary>
        private static async Task RunAsConsole()
        {
            string cpuId = Service.GetMacAddressID();
            var tokenSource = new CancellationTokenSource();
            var token = tokenSource.Token;
            // One PetaPoco Database instance is shared by every pass of this loop; the connection
            // string comes from the SiteSqlServer app setting.
            Database db = new Database(ConfigurationManager.AppSettings["SiteSqlServer"], "System.Data.SqlClient");
            // Tạo Task chạy nền
            Console.WriteLine("Đang chạy tool đồng bộ... Nhấn Enter để dừng.");
            // Task.Run keeps the sync work off the thread that blocks on Console.ReadLine, so
            // Enter can be read while a pass is running.
            Task runTask = Task.Run(async () =>
            {
                // ---------- Đồng bộ PDF + TIFF ----------
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Lấy các log PDF chừng nào còn Value1 == null
                        do
                        {
                            // Repeats while the previous call marked at least one row, so rows
                            // added during a pass are picked up before moving on; a pass where
                            // nothing becomes due returns false and ends the drain.
                            bool hasMorePdf = await Service.ProcessSyncPdfAsync(db, cpuId);
                            if (!hasMorePdf || token.IsCancellationRequested)
                                break;
                        }
                        while (true);

                        do
                        {
                            // Corrected-PDF rows are handled only after the PDF drain ends, so a
                            // steady stream of PDF rows delays this phase.
                            bool hasMorePdfChinhly = await Service.ProcessSyncPdfChinhLyAsync(db, cpuId);
                            if (!hasMorePdfChinhly || token.IsCancellationRequested)
                                break;
                        }
                        while (true);

                        do
                        {
                            // TIFF rows come last in each cycle, after both PDF phases have
                            // drained.
                            bool hasMoreTif = await Service.ProcessSyncTifAsync(db, cpuId);
                            if (!hasMoreTif || token.IsCancellationRequested)
                                break;
                        }
                        while (true);
                        // Waiting through WhenAny means cancellation just completes the wait
                        // early, and the loop condition then exits.
                        await Task.WhenAny(Task.Delay(TimeSpan.FromMinutes(1), token)); // huỷ chỉ kết thúc việc chờ, không ném lỗi
                    }
                    catch (Exception ex)
                    {
                        WriteToFile($"RalroDex OnProcess Error {ex?.ToString()}");
                        // After an error the cycle restarts from the PDF phase after 5 seconds
                        // rather than 1 minute; an error in Fetch, which sits outside each sync
                        // method's try, arrives here.
                        await Task.WhenAny(Task.Delay(5000, token));
                    }
                }
            });

            // Any line of console input, even an empty one, triggers shutdown.
            Console.ReadLine();
            // The sync methods take no token, so cancellation is only noticed between calls and at
            // the delay; a copy already in progress runs to completion.
            tokenSource.Cancel();
            // Awaits the loop so the process does not exit in the middle of a pass.
            await runTask;
        }

        /// <summary>
        /// Starts RunSyncLoopAsync with a fresh token source; nothing in this class cancels _cts or
        /// awaits _workerTask.
        /// </summary>
        public void StartDebug()
        {
            // khởi tạo token và task giống như trong RunAsConsole
            _cts = new CancellationTokenSource();
            // RunSyncLoopAsync reads _cts.Token when the lambda runs, so _cts must be assigned
            // before this line.
            _workerTask = Task.Run(() => RunSyncLoopAsync(_cts.Token));
        }

        #region  
        // When the windows Service Start
        protected override void OnStart(string[] args)
        {
            // Start logging failures are logged and rethrown so the service control manager sees
            // the start fail; ScheduleService is then skipped.
            try
            {
                WriteToFile("RalroDex Sync File Scan started: " + System.DateTime.Now.ToLongDateString());
            }
            catch (Exception ex) {
                WriteToFile(ex.ToString());
                throw;
            }
            // OnStart only arms the timer and returns, so the first sync pass runs on a timer
            // thread after the configured delay, not during startup.
            this.ScheduleService();
        }

        // Xử lý file PDF khi lập lịch (Mode = "DAILY" or "INTERVAL").
        private void SchedularCallback(Object e)
        {
            // The hardware id and database are rebuilt on every timer tick, so a network adapter
            // change is picked up on the next scheduled pass.
            string cpuId = Service.GetMacAddressID();
            WriteToFile("SchedularCallback Start " + cpuId);

            // A new Database instance per tick; it is not shared with the console or debug loops.
            Database db = new Database(ConfigurationManager.AppSettings["SiteSqlServer"], "System.Data.SqlClient");

            try
            {
                // Each method runs once per tick and is waited on synchronously; unlike the
                // console loop there is no drain, so rows left unmarked wait for the next tick.
                Service.ProcessSyncPdfAsync(db, cpuId).Wait();
                Service.ProcessSyncPdfChinhLyAsync(db, cpuId).Wait();
                Service.ProcessSyncTifAsync(db, cpuId).Wait();
            }
            catch (Exception ex)
            {
                Service.WriteToFile("RalroDex OnProcess Error " + ex?.ToString());
            }

            // Rearming happens after the work and even after a caught failure, so consecutive runs
            // never overlap and each delay is measured from the end of the previous pass.
            this.ScheduleService();
        }

        //Lập lịch khi nào chạy Service
        public void ScheduleService()
        {
            // Computes the delay to the next run from the Mode setting and arms Schedular once;
            // any failure, including a missing or malformed setting, is logged and leaves no timer
            // armed.
            try
            {
                // A new timer is created with no due time; it does not fire until Change is called
                // below.
                this.Schedular = new Timer(new TimerCallback(SchedularCallback));
                // Mode is required: a missing key makes ToUpper throw, which the catch below logs.
                string s_Mode = ConfigurationManager.AppSettings["Mode"].ToUpper();

                // MinValue stays when Mode is neither DAILY nor INTERVAL; the resulting negative
                // span of many years cannot fit in an Int32 millisecond count, so Convert.ToInt32
                // throws and the catch logs it.
                DateTime scheduledTime = DateTime.MinValue;

                // Nếu là DAILY, đặt thời gian bắt đầu hàng ngày như bạn đã triển khai
                if (s_Mode == "DAILY")
                {
                    // A time-only value such as "02:00" parses to that time on today's date.
                    scheduledTime = DateTime.Parse(ConfigurationManager.AppSettings["ScheduledTime"]);
                    // When today's time has already passed, the run moves to tomorrow, e.g. at
                    // 03:15 with "02:00" the delay is 22 h 45 min, i.e. 81,900,000 ms.
                    if (DateTime.Now > scheduledTime)
                    {
                        scheduledTime = scheduledTime.AddDays(1);
                    }
                }

                // Nếu là INTERVAL, đặt thời gian bắt đầu theo khoảng thời gian đã cho
                if (s_Mode.ToUpper() == "INTERVAL")
                {
                    // IntervalMinutes is read on every reschedule, so a changed value takes effect
                    // after the current pass.
                    int intervalMinutes = System.Convert.ToInt32(ConfigurationManager.AppSettings["IntervalMinutes"]);
                    scheduledTime = DateTime.Now.AddMinutes(intervalMinutes);
                    if (DateTime.Now > scheduledTime)
                    {
                        scheduledTime = scheduledTime.AddMinutes(intervalMinutes);
                    }
                }

                // The delay is the scheduled time minus now; the dueTime below is in milliseconds
                // and the period is Infinite, so the timer fires exactly once per ScheduleService
                // call.
                TimeSpan timeSpan = scheduledTime.Subtract(DateTime.Now);
                // Tính thời gian còn lại đến lần chạy tiếp theo
                this.Schedular.Change(Convert.ToInt32(timeSpan.TotalMilliseconds), Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged; the service keeps running but will
                // not sync again until restarted.
                WriteToFile("Sync file tools Error on: " + ex.Message + ex.StackTrace);
            }
        }
        //Stop the windows Service
        protected override void OnStop()
        {
            // A logging failure during stop is rethrown, which also skips the timer disposal
            // below.
            try
            {
                WriteToFile("RalroDex OnStop " + System.DateTime.Now.ToLongDateString());
            }
            catch (Exception ex) {
                WriteToFile("RalroDex OnStop Error " + ex.ToString());
                throw;
            }
            // Disposing stops future callbacks; a callback already running finishes its pass.
            this.Schedular.Dispose();
        }

        /// <summary>
        /// Debug-mode loop started by StartDebug: the same drain-then-wait cycle as RunAsConsole,
        /// but driven by an external token instead of console input.
        /// </summary>
        private async Task RunSyncLoopAsync(CancellationToken token)
        {
            // The id and database are resolved once for the whole life of this loop.
            string cpuId = Service.GetMacAddressID();
            Database db = new Database(ConfigurationManager.AppSettings["SiteSqlServer"], "System.Data.SqlClient");

            // ---------- Đồng bộ PDF + TIFF ----------
            while (!token.IsCancellationRequested)
            {
                // Any exception escaping a phase abandons the rest of the cycle, and the next
                // cycle restarts from the PDF phase.
                try
                {
                    // Lấy các log PDF chừng nào còn Value1 == null
                    do
                    {
                        // Each call returns true only when it set at least one row's marker, which
                        // is what lets this drain stop when all remaining rows are not yet due.
                        bool hasMorePdf = await ProcessSyncPdfAsync(db, cpuId);
                        if (!hasMorePdf || token.IsCancellationRequested)
                            break;
                    }
                    while (true);

                    // The corrected-PDF phase uses the Value2 marker, separate from the Value1
                    // marker used by the PDF phase.
                    do
                    {
                        bool hasMorePdfChinhly = await ProcessSyncPdfChinhLyAsync(db, cpuId);
                        if (!hasMorePdfChinhly || token.IsCancellationRequested)
                            break;
                    }
                    while (true);

                        // The TIFF phase tracks completion in the Text1 column.
                        do
                    {
                        bool hasMoreTif = await ProcessSyncTifAsync(db, cpuId);
                        if (!hasMoreTif || token.IsCancellationRequested)
                            break;
                    }
                    while (true);
                    // The one-minute wait applies only after all three phases have drained.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromMinutes(1), token)); // huỷ chỉ kết thúc việc chờ, không ném lỗi
                }
                catch (Exception ex)
                {
                    WriteToFile("RalroDex OnProcess Error " + ex.ToString());
                    // Same 5-second back-off as the console loop before the whole cycle is
                    // retried.
                    await Task.WhenAny(Task.Delay(5000, token));
                }
            }

        }

        /// <summary>
        /// Đồng bộ PDF
        /// </summary>
        private static Task<bool> ProcessSyncPdfAsync(Database db, string cpuId)
        {
            // Rows with Value1 null are the pending PDF jobs for this machine; the query runs
            // outside the try, so a database error propagates to the caller's catch.
            var logScans = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Value1 IS NULL AND HardwareID = @0", cpuId);
            // Returning false on no rows is what ends the caller's drain loop.
            if (logScans == null || logScans.Count == 0)
                return Task.FromResult(false);

            // Work runs synchronously inside this method, and the result is wrapped in an already
            // completed task.
            try
            {
                // Source paths are expected to contain this marker, e.g. "D:\Scan\FOLDERIN\A\B"
                // maps to "<target>\A\B"; GetFolderin falls back to the target root when it is
                // absent.
                var baseFolder = @"FOLDERIN\";
                if (logScans != null && logScans.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF  " + cpuId + "  số folder : (" + logScans.Count + ")");
                bool synced = false; // true khi có hàng được đánh dấu: hàng chưa tới giờ không làm vòng lặp quay mãi
                // Each row has its own try, so one bad row (for example an unparsable time) is
                // logged and the rest are still processed.
                foreach (var item in logScans)
                {
                    try
                    {
                        if (item != null)
                        {
                            // xử lý đồng bộ PDF
                            // Không đồng bộ lập tức
                            if (item.DongBoLapTucPDF == false && item.DongBoTheoLichPDF == true && item.GioDongBoPDF != null)
                            {
                                // Scheduled mode: only when immediate sync is off, scheduled sync
                                // is on and a time is set; any other combination, including null
                                // flags, goes to the immediate branch.
                                string logPDFpath = item.PathPDF;
                                // The stored time is compared with the current time of day, e.g.
                                // "14:30" becomes due from 14:30 until midnight; before that the
                                // row is skipped and left unmarked for a later pass.
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoPDF))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF theo lịch" + cpuId + "  folder : (" + item.PathPDF + ") to " + item.Path_MauChu_PDF);
                                    // When either path is missing nothing is copied, but the row
                                    // is still marked done below because the marker update sits
                                    // outside this check.
                                    if (!string.IsNullOrEmpty(logPDFpath) && !string.IsNullOrEmpty(item.Path_MauChu_PDF))
                                    {
                                        // The source must be an existing directory; otherwise an
                                        // ERROR record is written instead of copying.
                                        if (Directory.Exists(logPDFpath))
                                        {
                                            // Creates the target directory if needed and returns
                                            // where the source tree's contents go.
                                            string targetPath = Service.GetFolderin(item.PathPDF, item.Path_MauChu_PDF, baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + targetPath + " baseFolder " + baseFolder);
                                            // The delete flag comes from the row; if
                                            // ProcessDirectory throws, control jumps to the
                                            // per-row catch and the marker update below is
                                            // skipped, so the row is retried on a later pass.
                                            ProcessDirectory(logPDFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalPDF, cpuId: cpuId);
                                        }
                                        else
                                        {
                                            // A missing source folder is recorded once as an ERROR
                                            // row with no file name and size 0, and the row is
                                            // then marked, so it is not retried.
                                            string messageLog = "Không tồn tại đường dẫn : " + logPDFpath;
                                            Guid newId = Guid.NewGuid();
                                            FileCoppyLog file_log = new FileCoppyLog
                                            {
                                                Id = newId,
                                                SourcePath = item.PathPDF,
                                                DestinationPath = item.Path_MauChu_PDF,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = messageLog,
                                                HardwareID = cpuId
                                            };
                                            db.Insert("file_coppy_log", "id", false, file_log);
                                            Console.WriteLine(messageLog);
                                            Service.WriteToFile(messageLog);
                                        }
                                    }
                                    // Cập nhật thông tin vào bảng LogScan nếu có
                                    try
                                    {
                                        string logLogScan = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                        Console.WriteLine(logLogScan);
                                        Service.WriteToFile(logLogScan);
                                        // Cập nhật trạng thái hoặc log việc đồng bộ PDF
                                        string sqlUpdate = "update LogsScan set Value1 = 1 where ID = @0";
                                        // Setting Value1 removes the row from the pending query,
                                        // so it is never picked up again by this phase.
                                        db.Execute(sqlUpdate, item.ID.ToString());
                                        // Marked rows make the caller loop again to pick up any
                                        // rows added meanwhile.
                                        synced = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string logLogScan = "Lỗi khi cập nhật LogsScan: " + ex.Message;
                                        Console.WriteLine(logLogScan);
                                        Service.WriteToFile(logLogScan);
                                    }
                                }
                            }
                            else  // Đồng bộ ngay lập tức
                            {
                                // Đồng bộ PDF
                                if (!string.IsNullOrEmpty(item.PathPDF) && !string.IsNullOrEmpty(item.Path_MauChu_PDF))
                                {
                                    // Immediate mode: the copy runs on every pass as soon as the
                                    // row is seen, with no time-of-day check.
                                    string logPDFpath = item.PathPDF;
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức " + cpuId + "  folder : (" + item.PathPDF + ") to " + item.Path_MauChu_PDF);

                                    // Same missing-folder handling as the scheduled branch: an
                                    // ERROR record and then the row marker.
                                    if (Directory.Exists(logPDFpath))
                                    {
                                        string targetPath = Service.GetFolderin(item.PathPDF, item.Path_MauChu_PDF, baseFolder);
                                        Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + targetPath + "  baseFolder " + baseFolder);
                                        // An exception from the copy skips the marker update
                                        // below, so the row stays pending.
                                        ProcessDirectory(logPDFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalPDF, cpuId: cpuId);
                                    }
                                    else
                                    {
                                        // The error row uses the same Guid format as the per-file
                                        // records but carries no file name.
                                        string messageLog = "Không tồn tại đường dẫn : " + logPDFpath;
                                        Guid newId = Guid.NewGuid();
                                        FileCoppyLog file_log = new FileCoppyLog
                                        {
                                            Id = newId,
                                            SourcePath = logPDFpath,
                                            DestinationPath = item.Path_MauChu_PDF,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = messageLog,
                                            HardwareID = cpuId
                                        };
                                        // This ERROR record, unlike per-file records, is never
                                        // updated afterwards.
                                        db.Insert("file_coppy_log", "id", false, file_log);
                                        Console.WriteLine(messageLog);
                                        Service.WriteToFile(messageLog);
                                    }
                                }
                                // Cập nhật thông tin vào bảng LogScan nếu có
                                try
                                {
                                    string logLogScan = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                    Console.WriteLine(logLogScan);
                                    Service.WriteToFile(logLogScan);
                                    // Cập nhật trạng thái hoặc log việc đồng bộ PDF
                                    string sqlUpdate = "update LogsScan set Value1 = 1 where ID = @0";
                                    // In immediate mode the row is marked even when its paths were
                                    // empty, so a row with no paths is consumed without copying.
                                    db.Execute(sqlUpdate, item.ID.ToString());
                                    synced = true;
                                }
                                catch (Exception ex)
                                {
                                    string logLogScan = "Lỗi khi cập nhật LogsScan: " + ex.Message;
                                    Console.WriteLine(logLogScan);
                                    Service.WriteToFile(logLogScan);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-row failures are logged with the inner exception and the loop moves
                        // to the next row; the row's marker is left unchanged.
                        string mes = $"Lỗi trong logScan: {ex.Message} {ex.InnerException}";
                        Service.WriteToFile(mes);
                    }
                }
                // False here means either every row was not yet due or every row failed before its
                // marker update.
                return Task.FromResult(synced);
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-row try; returning false stops the
                // caller's drain for this cycle.
                string message = $"Lỗi ở ProcessSyncPdfAsync: {ex.Message} {ex.InnerException}";
                Service.WriteToFile(message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Đồng bộ PDF chỉnh lý
        /// </summary>
        private static Task<bool> ProcessSyncPdfChinhLyAsync(Database db, string cpuId)
        {
            // Pending corrected-PDF rows are those with Value2 null for this hardware id; the same
            // row can be pending here and in the other two phases at once.
            var logScansPDFChinhLy = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Value2 IS NULL AND HardwareID = @0", cpuId);
            if (logScansPDFChinhLy == null || logScansPDFChinhLy.Count == 0)
                return Task.FromResult(false);

            try
            {
                // Uses the same FOLDERIN marker as the PDF phase when mapping source paths under
                // the target root.
                var baseFolder = @"FOLDERIN\";
                if (logScansPDFChinhLy != null && logScansPDFChinhLy.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF chỉnh lý  " + cpuId + "  số folder : (" + logScansPDFChinhLy.Count + ")");
                bool synced = false; // true khi có hàng được đánh dấu: hàng chưa tới giờ không làm vòng lặp quay mãi
                foreach (var item in logScansPDFChinhLy)
                {
                    try
                    {
                        if (item != null)
                        {

                            // xử lý đồng bộ PDF chỉnh lý
                            // Không đồng bộ lập tức
                            if (item.DongBoLapTucPDF_ChinhLy == false && item.DongBoTheoLichPDF_ChinhLy == true && item.GioDongBoPDF_ChinhLy != null)
                            {
                                // The scheduled test uses the corrected-PDF flags and time,
                                // independent of the PDF and TIFF settings on the same row.
                                string logPDFpath = item.PathPDFChinhLy;
                                // A time that TimeSpan.Parse cannot read throws here and is caught
                                // by the per-row catch, so such a row is retried and fails on
                                // every pass.
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoPDF_ChinhLy))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF theo lịch" + cpuId + "  folder : (" + item.PathPDFChinhLy + ") to " + item.Path_MauChu_PDF_ChinhLy);
                                    if (!string.IsNullOrEmpty(logPDFpath) && !string.IsNullOrEmpty(item.Path_MauChu_PDF_ChinhLy))
                                    {
                                        if (Directory.Exists(logPDFpath))
                                        {
                                            string targetPath = Service.GetFolderin(item.PathPDFChinhLy, item.Path_MauChu_PDF_ChinhLy, baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + targetPath + " baseFolder " + baseFolder);
                                            // Copies the corrected-PDF tree with that row's own
                                            // delete flag.
                                            ProcessDirectory(logPDFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalPDF_ChinhLy, cpuId: cpuId);
                                        }
                                        else
                                        {
                                            string messageLog = "Không tồn tại đường dẫn : " + logPDFpath;
                                            Guid newId = Guid.NewGuid();
                                            FileCoppyLog file_log = new FileCoppyLog
                                            {
                                                Id = newId,
                                                SourcePath = item.PathPDFChinhLy,
                                                DestinationPath = item.Path_MauChu_PDF_ChinhLy,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = messageLog,
                                                HardwareID = cpuId
                                            };
                                            db.Insert("file_coppy_log", "id", false, file_log);
                                            Console.WriteLine(messageLog);
                                            Service.WriteToFile(messageLog);
                                        }
                                    }
                                    // Cập nhật thông tin vào bảng LogScan nếu có
                                    try
                                    {
                                        // Logs the corrected-PDF scheduled time for this row
                                        // before its Value2 marker is set.
                                        string logLogScan = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF_ChinhLy + " - " + item.GioDongBoPDF_ChinhLy;
                                        Console.WriteLine(logLogScan);
                                        Service.WriteToFile(logLogScan);
                                        // Cập nhật trạng thái hoặc log việc đồng bộ PDF
                                        string sqlUpdate = "update LogsScan set Value2 = 1 where ID = @0";
                                        // Value2 is this phase's completion marker and is
                                        // independent of Value1 and Text1.
                                        db.Execute(sqlUpdate, item.ID.ToString());
                                        synced = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        string logLogScan = "Lỗi khi cập nhật LogsScan: " + ex.Message;
                                        Console.WriteLine(logLogScan);
                                        Service.WriteToFile(logLogScan);
                                    }
                                }
                            }
                            else  // Đồng bộ ngay lập tức
                            {
                                // Đồng bộ PDF
                                if (!string.IsNullOrEmpty(item.PathPDFChinhLy) && !string.IsNullOrEmpty(item.Path_MauChu_PDF_ChinhLy))
                                {
                                    string logPDFpath = item.PathPDFChinhLy;
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức " + cpuId + "  folder : (" + item.PathPDFChinhLy + ") to " + item.Path_MauChu_PDF_ChinhLy);
                                    if (Directory.Exists(logPDFpath))
                                    {
                                        string targetPath = Service.GetFolderin(item.PathPDFChinhLy, item.Path_MauChu_PDF_ChinhLy, baseFolder);
                                        Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + targetPath + "  baseFolder " + baseFolder);
                                        // Same copy path as the scheduled branch, run without a
                                        // time check.
                                        ProcessDirectory(logPDFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalPDF_ChinhLy, cpuId: cpuId);
                                    }
                                    else
                                    {
                                        string messageLog = "Không tồn tại đường dẫn : " + logPDFpath;
                                        Guid newId = Guid.NewGuid();
                                        FileCoppyLog file_log = new FileCoppyLog
                                        {
                                            Id = newId,
                                            SourcePath = logPDFpath,
                                            DestinationPath = item.Path_MauChu_PDF_ChinhLy,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = messageLog,
                                            HardwareID = cpuId
                                        };
                                        db.Insert("file_coppy_log", "id", false, file_log);
                                        Console.WriteLine(messageLog);
                                        Service.WriteToFile(messageLog);
                                    }
                                }
                                // Cập nhật thông tin vào bảng LogScan nếu có
                                try
                                {
                                    // The log line includes the row's TIFF time; the marker
                                    // written below is still Value2.
                                    string logLogScan = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF_ChinhLy + " - " + item.GioDongBoTIFF;
                                    Console.WriteLine(logLogScan);
                                    Service.WriteToFile(logLogScan);
                                    // Cập nhật trạng thái hoặc log việc đồng bộ PDF
                                    string sqlUpdate = "update LogsScan set Value2 = 1 where ID = @0";
                                    // Marks the row in the immediate branch even when no copy was
                                    // attempted because a path was empty.
                                    db.Execute(sqlUpdate, item.ID.ToString());
                                    synced = true;
                                }
                                catch (Exception ex)
                                {
                                    string logLogScan = "Lỗi khi cập nhật LogsScan: " + ex.Message;
                                    Console.WriteLine(logLogScan);
                                    Service.WriteToFile(logLogScan);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string mes = $"Lỗi trong logScan: {ex.Message} {ex.InnerException}";
                        Service.WriteToFile(mes);
                    }
                }
                // Lets the drain loop continue while any corrected-PDF row was marked in this
                // pass.
                return Task.FromResult(synced);
            }
            catch (Exception ex)
            {
                string message = $"Lỗi ProcessSyncPdfChinhLyAsync : {ex.Message} {ex.InnerException}";
                Service.WriteToFile(message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Đồng bộ TIFF
        /// </summary>
        private static Task<bool> ProcessSyncTifAsync(Database db, string cpuId)
        {
            // Pending TIFF rows have Text1 null; Text1 is later set to the string '1', unlike the
            // numeric Value1 and Value2 markers.
            var logScans = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Text1 IS NULL AND HardwareID = @0", cpuId);
            if (logScans == null || logScans.Count == 0)
                return Task.FromResult(false);

            try
            {
                // TIFF sources must contain "FOLDERIN\tif\", e.g. "D:\Scan\FOLDERIN\tif\A" maps to
                // "<target>\A", so the tif level is not repeated under the target.
                var baseFolder = @"FOLDERIN\tif\";

                if (logScans != null && logScans.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức  " + cpuId + " số  folder : (" + logScans.Count + ")");
                bool synced = false; // true khi có hàng được đánh dấu: hàng chưa tới giờ không làm vòng lặp quay mãi
                foreach (var item in logScans)
                {
                    try
                    {
                        if (item != null)
                        {
                            // xử lý đồng bộ TIFF
                            // Không đồng bộ lập tức
                            if (item.DongBoLapTucTIFF == false && item.DongBoTheoLichTIFF == true && item.GioDongBoTIFF != null)
                            {
                                // Scheduled TIFF copying follows the same rules as the PDF phases,
                                // using the TIFF flags and time.
                                string logTIFpath = item.PathTIFF;
                                // Due once the current time of day reaches the stored TIFF time;
                                // earlier passes leave the row pending.
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoTIFF))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ TIFF theo lịch " + cpuId + "  folder : (" + item.PathTIFF + ") to " + item.Path_MauChu_TIFF);

                                    if (!string.IsNullOrEmpty(logTIFpath) && !string.IsNullOrEmpty(item.Path_MauChu_TIFF))
                                    {
                                        if (Directory.Exists(logTIFpath))
                                        {
                                            Service.WriteToFile("Đang coppy thư mục: " + logTIFpath);
                                            string targetPath = Service.GetFolderin(logTIFpath, item.Path_MauChu_TIFF, baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logTIFpath " + logTIFpath + ", FULL PATH " + targetPath + "  baseFolder " + baseFolder);
                                            // The TIFF delete flag controls whether copied source
                                            // files are removed.
                                            ProcessDirectory(logTIFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalTIFF, cpuId: cpuId);
                                        }
                                        else
                                        {
                                            string messageLog = "Không tồn tại đường dẫn : " + logTIFpath;
                                            Guid newId = Guid.NewGuid();
                                            FileCoppyLog file_log = new FileCoppyLog
                                            {
                                                Id = newId,
                                                SourcePath = logTIFpath,
                                                DestinationPath = item.Path_MauChu_TIFF,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = messageLog,
                                                HardwareID = cpuId
                                            };
                                            db.Insert("file_coppy_log", "id", false, file_log);
                                            Console.WriteLine(messageLog);
                                            Service.WriteToFile(messageLog);
                                        }
                                    }
                                    // Cập nhật thông tin vào bảng LogScan nếu có
                                    try
                                    {
                                        string logLogScan = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                        Console.WriteLine(logLogScan);
                                        Service.WriteToFile(logLogScan);
                                        // Cập nhật trạng thái hoặc log việc đồng bộ TIFF
                                        string sqlUpdate = "update LogsScan set Text1 = '1' where ID = @0";
                                        // Sets Text1 so the row leaves the pending TIFF query.
                                        db.Execute(sqlUpdate, item.ID.ToString());
                                        synced = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Service.WriteToFile("Lỗi khi cập nhật LogsScan: " + ex.Message);
                                    }
                                }
                            }
                            else  // Đồng bộ ngay lập tức
                            {
                                // Đồng bộ TIFF
                                if (!string.IsNullOrEmpty(item.PathTIFF) && !string.IsNullOrEmpty(item.Path_MauChu_TIFF))
                                {
                                    // Immediate TIFF copying, run with no time check.
                                    Service.WriteToFile("Bắt đầu đồng bộ TIFF ngay lập tức " + cpuId + "  folder : (" + item.PathTIFF + ") to " + item.Path_MauChu_TIFF);
                                    string logTIFpath = item.PathTIFF;
                                    // Checks item.PathTIFF, the same value as logTIFpath.
                                    if (Directory.Exists(item.PathTIFF))
                                    {
                                        string targetPath = Service.GetFolderin(logTIFpath, item.Path_MauChu_TIFF, baseFolder);
                                        Service.WriteToFile("Đang coppy thư mục: logTIFpath " + logTIFpath + ", FULL PATH " + targetPath + "  baseFolder " + baseFolder);
                                        ProcessDirectory(logTIFpath, targetPath, db, isDelete: item.XoaDuLieuTrenLocalTIFF, cpuId: cpuId);
                                    }
                                    else
                                    {
                                        string messageLog = "Không tồn tại đường dẫn : " + item.PathTIFF;
                                        Guid newId = Guid.NewGuid();
                                        FileCoppyLog file_log = new FileCoppyLog
                                        {
                                            Id = newId,
                                            SourcePath = logTIFpath,
                                            DestinationPath = item.Path_MauChu_TIFF,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = messageLog,
                                            HardwareID = cpuId
                                        };
                                        db.Insert("file_coppy_log", "id", false, file_log);
                                        Console.WriteLine(messageLog);
                                        Service.WriteToFile(messageLog);
                                    }
                                }
                                // Cập nhật thông tin vào bảng LogScan nếu có
                                try
                                {
                                    // This log line goes only to the log file, not the console.
                                    Service.WriteToFile("Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF);
                                    // Cập nhật trạng thái hoặc log việc đồng bộ TIFF
                                    string sqlUpdate = "update LogsScan set Text1 = '1' where ID = @0";
                                    // Marks the row whether or not a copy ran, matching the other
                                    // immediate branches.
                                    db.Execute(sqlUpdate, item.ID.ToString());
                                    synced = true;
                                }
                                catch (Exception ex)
                                {
                                    string logLogScan = "Lỗi khi cập nhật LogsScan: " + ex.Message;
                                    Console.WriteLine(logLogScan);
                                    Service.WriteToFile(logLogScan);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string mes = $"Lỗi ở trong logScan: {ex.Message} {ex.InnerException}";
                        Console.WriteLine(mes);
                        Service.WriteToFile(mes);
                    }
                }
                // Returns whether any TIFF row was marked, which controls the caller's TIFF drain.
                return Task.FromResult(synced);
            }
            catch (Exception ex)
            {
                string message = $"Lỗi ở đây Error: {ex.Message} {ex.InnerException}";
                Console.WriteLine(message);
                Service.WriteToFile(message);
                // Failures outside the per-row try also go to the console as well as the log file.
                return Task.FromResult(false);
            }

        }

        /// <summary>
        /// Returns the ProcessorId of the first processor WMI reports.
        /// </summary>
        private static string GetCpuId()
        {
            string cpuId = "";
            try
            {
                // Only the ProcessorId property is selected; the loop breaks after the first
                // result.
                var mc = new ManagementObjectSearcher("select ProcessorId from Win32_Processor");
                foreach (ManagementObject mo in mc.Get())
                {
                    // A null property value becomes null here and is replaced by the fallback text
                    // on return.
                    cpuId = mo["ProcessorId"]?.ToString();
                    break; // Chỉ cần lấy 1 CPU đầu tiên
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Lỗi: " + ex.Message);
            }
            // WMI errors are printed and the initial value is returned; a null id returns the
            // fixed fallback text.
            return cpuId ?? "Không thể lấy CPU ID";
        }

        /// <summary>
        /// Trả về: targetRoot\phần đường dẫn nằm sau baseFolder (tạo thư mục nếu chưa có)
        /// </summary>
        public static string GetFolderin(string logPDFpath, string targetRoot, string baseFolder)
        {
            // Finds the first case-insensitive occurrence of the marker, so "folderin\" also
            // matches; a source ending in "FOLDERIN" with no trailing backslash does not match.
            int idx = logPDFpath.IndexOf(baseFolder, StringComparison.OrdinalIgnoreCase);
            // Without the marker the source's relative layout is lost and its files land directly
            // in the target root.
            if (idx == -1)
            {
                Console.WriteLine("Không tìm thấy thư mục gốc FOLDERIN trong đường dẫn.");
                // CreateDirectory does nothing when the folder already exists, so repeat runs are
                // fine.
                Directory.CreateDirectory(targetRoot);
                return targetRoot; // Nếu không tìm thấy thì chép thẳng vào targetRoot
            }
            // Takes the text after the marker, e.g. "D:\Scan\FOLDERIN\A\B" with "FOLDERIN\" gives
            // "A\B".
            string relative = logPDFpath.Substring(idx + baseFolder.Length);
            // Combining "E:\Target" with "A\B" gives "E:\Target\A\B"; when the source ends right
            // at the marker the relative part is empty and the target root itself is returned.
            string target = Path.Combine(targetRoot, relative);
            // Ensures the folder exists before ProcessDirectory copies files into it.
            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(target);
                Console.WriteLine("Đã tạo thư mục: " + target);
            }
            else
            {
                Console.WriteLine("Thư mục đã tồn tại: " + target);
            }
            return target;
        }

        /// <summary>
        /// Xu ly file
        /// </summary>
        private static void ProcessDirectory(string sourcePath, string targetPath, Database db, bool isRootDirectory = true, bool isDelete = true, string cpuId = "")
        {
            // Copies files in this folder first, then recurses into each subfolder with a mirrored
            // target path; any failure is logged and rethrown so the calling sync method leaves
            // the row pending.
            try
            {
                Service.WriteToFile($"Bắt đầu xử lý thư mục: {sourcePath}");
                Service.WriteToFile($"Thư mục đích: {targetPath}");

                // Xử lý các file trong thư mục hiện tại
                string[] files = Directory.GetFiles(sourcePath);
                Service.WriteToFile($"Tìm thấy {files.Length} file trong thư mục: {sourcePath}");

                // Each file is handled by ProcessFile, which catches its own copy errors, so one
                // failed file does not stop the rest.
                foreach (string sourceFile in files)
                {
                    ProcessFile(sourceFile, targetPath, db, isDelete, cpuId);
                }

                // Đệ quy xử lý các thư mục con
                string[] subDirectories = Directory.GetDirectories(sourcePath);
                // Directory.GetDirectories returns only the immediate children; deeper levels are
                // reached through the recursion below.
                Service.WriteToFile($"Tìm thấy {subDirectories.Length} thư mục con trong: {sourcePath}");

                // A folder with no subfolders ends the recursion for this branch.
                if (subDirectories.Length > 0)
                {
                    foreach (string subDir in subDirectories)
                    {
                        // The child's last path segment becomes the matching folder name under the
                        // target.
                        string dirName = Path.GetFileName(subDir);
                        Service.WriteToFile($"Đang xử lý thư mục con: {dirName} từ {subDir}");

                        // The mirrored tree preserves the source layout, e.g. source "...\A\B\C"
                        // copies into "<target>\C".
                        string newTargetPath = Path.Combine(targetPath, dirName);
                        Service.WriteToFile($"Tạo thư mục đích cho thư mục con tại: {newTargetPath}");

                        // The target folder is created before recursing so ProcessFile can write
                        // into it.
                        if (!Directory.Exists(newTargetPath))
                        {
                            Directory.CreateDirectory(newTargetPath);
                            Service.WriteToFile($"Đã tạo thư mục con: {newTargetPath}");
                        }
                        else
                        {
                            Service.WriteToFile($"Thư mục con đã tồn tại: {newTargetPath}");
                        }

                        // The delete flag and hardware id are passed unchanged to every nested
                        // level; source folders themselves are never removed, only files.
                        ProcessDirectory(subDir, newTargetPath, db, false, isDelete, cpuId);
                    }
                }
                else
                {
                    Service.WriteToFile($"Không có thư mục con nào trong: {sourcePath}");
                }

                Service.WriteToFile($"Đã hoàn tất xử lý thư mục: {sourcePath}");
            }
            catch (Exception ex)
            {
                // The folder that failed is logged at each recursion level the exception passes
                // through.
                Service.WriteToFile($"Lỗi khi xử lý thư mục {sourcePath}: {ex.Message}");
                // Rethrowing stops the remaining sibling folders and reaches the sync method's
                // per-row catch, which skips the row marker.
                throw;
            }
        }

        /// <summary>
        /// Copies one file, tracked by a file_coppy_log row that goes from PROCESSING to SUCCESS or
        /// ERROR; files already logged as SUCCESS for this machine are skipped.
        /// </summary>
        private static void ProcessFile(string sourceFile, string targetPath, Database db, bool isDelete, string cpuId)
        {
            // The id is created before the try so the catch block can update the same log row that
            // was inserted.
            Guid newId = Guid.NewGuid();
            try
            {
                string fileName = Path.GetFileName(sourceFile);
                string destFile = Path.Combine(targetPath, fileName);
                Service.WriteToFile($"Bắt đầu kiểm tra file: {fileName}");

                // Skips by source path and hardware id: a file already copied successfully is not
                // copied again, even if it changed since.
                bool isExistFile = db.Exists<FileCoppyLog>("source_path = @0 AND copy_status = @1 AND HardwareID = @2", sourceFile, "SUCCESS", cpuId);
                if (isExistFile)
                {
                    return;
                }

                Service.WriteToFile($"Bắt đầu sao chép file: {fileName}");
                FileInfo fileInfo = new FileInfo(sourceFile);
                // The PROCESSING row is written before copying, so a crash mid-copy leaves no
                // SUCCESS record and the file is copied again on a later pass.
                FileCoppyLog file_log = new FileCoppyLog
                {
                    Id = newId,
                    SourcePath = sourceFile,
                    DestinationPath = destFile,
                    FileName = fileName,
                    FileSize = fileInfo.Length,
                    CopyStatus = "PROCESSING",
                    CopiedAt = DateTime.Now,
                    HardwareID = cpuId
                };
                // Inserts with the caller-supplied Guid; the false argument tells PetaPoco the key
                // is not generated by the database.
                db.Insert("file_coppy_log", "id", false, file_log);

                // Overwrites an existing destination file with the same name.
                File.Copy(sourceFile, destFile, true);
                Service.WriteToFile($"Coppy thành công file: {fileName} to {destFile}");

                // Success is verified only by matching byte lengths, not by content.
                if (File.Exists(destFile))
                {
                    FileInfo sourceInfo = new FileInfo(sourceFile);
                    FileInfo destInfo = new FileInfo(destFile);

                    // Compares lengths read after the copy; e.g. a 1,048,576-byte source must
                    // produce a 1,048,576-byte destination to count as success.
                    if (sourceInfo.Length == destInfo.Length)
                    {
                        // The source is deleted only when sizes match and deletion was requested;
                        // on a mismatch it is always kept.
                        if (isDelete)
                        {
                            File.Delete(sourceFile);
                            Service.WriteToFile($"Đã xoá thành công tệp nguồn: {fileName}");
                        }
                        // Cập nhật trạng thái thành công
                        file_log.CopyStatus = "SUCCESS";
                        // SUCCESS is written after the optional delete, and this is the status
                        // that the skip check at the top looks for.
                        db.Update("file_coppy_log", "id", file_log);
                    }
                    else
                    {
                        // The mismatch message records both sizes in bytes and is stored on the
                        // log row as well as in the text log.
                        string message = $"Lỗi: Kích thước file không khớp cho file {fileName}. Source: {sourceInfo.Length} bytes, Destination: {destInfo.Length} bytes";
                        Service.WriteToFile(message);
                        // Đánh dấu lỗi
                        file_log.CopyStatus = "ERROR";
                        // The row stays ERROR, so the next pass copies the file again because no
                        // SUCCESS record exists.
                        file_log.ErrorMessage = message;
                        db.Update("file_coppy_log", "id", file_log);
                    }
                }
                else
                {
                    // Records ERROR when the destination is not found after the copy, leaving the
                    // file eligible for a retry.
                    string message = $"Lỗi: Không tìm thấy file đích sau khi copy {fileName}";
                    Service.WriteToFile(message);
                    // Đánh dấu lỗi
                    file_log.CopyStatus = "ERROR";
                    file_log.ErrorMessage = message;
                    db.Update("file_coppy_log", "id", file_log);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so ProcessDirectory carries on with
                // the next file.
                string message = $"Lỗi coppy file {sourceFile}: {ex.Message}";
                Console.WriteLine(message);
                Service.WriteToFile(message);
                // Đánh dấu thất bại và ghi lại lỗi
                FileCoppyLog file_log = new FileCoppyLog() { Id = newId, SourcePath = sourceFile, CopyStatus = "ERROR", FileName = Path.GetFileName(sourceFile), ErrorMessage = message, CopiedAt = DateTime.Now, HardwareID = cpuId };
                // Updates by the same id as the earlier insert, replacing the PROCESSING row with
                // an ERROR row; fields not set on this new object, such as DestinationPath and
                // FileSize, are left at their defaults.
                db.Update("file_coppy_log", "id", file_log);
                Service.WriteToFile("Lỗi khi coppy file: " + Path.GetFileName(sourceFile) + ",ex.message:" + message);
            }
        }
        /// <summary>
        /// Appends one timestamped line to the current day's log file and swallows every failure,
        /// so logging never interrupts a sync.
        /// </summary>
        public static void WriteToFile(string text)
        {
            try
            {
                // One file per day, named by day-month-year, e.g. "dd-MM-yyyy.txt" with the day
                // first.
                string filename = DateTime.Now.ToString("dd-MM-yyyy");
                string AppPath = System.IO.Directory.GetCurrentDirectory();
                string path = AppPath + "\\" + filename + ".txt";
                // AppendText creates the file if missing and appends otherwise.
                StreamWriter streamWriter = File.AppendText(path);
                streamWriter.WriteLine("{0} - {1}", text, DateTime.Now.ToLongTimeString());
                streamWriter.Close();
            }
            catch (Exception)
            {
            }
        }

            #endregion
            #region Designer generated code
        /// <summary> 
        /// Giải phóng bất kỳ tài nguyên nào đang được sử dụng.
        /// </summary>
        /// <param name="disposing">true nếu các tài nguyên được quản lý nên bị huỷ; false nếu ngược lại.</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on explicit disposal, then lets ServiceBase
            // release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Must run in both cases so the base class finishes its own cleanup.
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Phương thức hỗ trợ cho Nhà thiết kế - không sửa đổi 
        /// nội dung của phương thức này với trình soạn thảo mã.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Syvirix_sync";
        }
        #endregion
    }
}
