/*
 * Copies scanned files from local folders to destination roots for the machine it runs on,
 * tracking progress in a database and a daily text log. Main uses the first IP-enabled adapter's
 * MAC address as hardware id and runs the PDF, PDF ChinhLy and TIFF passes in turn. Each pass
 * reads that machine's LogsScan rows whose own marker column is still null, decides whether a row
 * is due, and hands its folder to ProcessDirectory, which recurses and calls ProcessFile per file.
 * ProcessFile copies, checks size, may delete the source and records status in file_coppy_log; the
 * pass then sets the marker.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WindowsServiceCS.Entities;
using System.Management;
using System.Net;
using System.Linq;
using PetaPoco;

namespace WindowsServiceCS
{
    static class Program
    {
        /// <summary>
        /// Runs the three passes one after another on the same Database; each returns an already
        /// completed task, so every await finishes before the next pass starts, and the passes
        /// share nothing but the database and the hardware id. A false result, meaning no pending
        /// rows or an outer failure, is ignored.
        /// </summary>
        private static async Task Main(string[] args)
        {
            // Lấy mac address
            string cpuId = Program.GetMacAddressID();
            // The hardware id obtained just above filters every LogsScan query and is stamped into
            // each file_coppy_log row, so each machine only sees and records its own rows.
            Database db = new Database(ConfigurationManager.AppSettings["SiteSqlServer"], "System.Data.SqlClient");
            //Get if pdf
            await ProcessSyncPdfAsync(db, cpuId);
            await ProcessSyncPdfChinhLyAsync(db, cpuId);
            await ProcessSyncTifAsync(db, cpuId);
        }
        /// <summary>
        /// Enumerates Win32_NetworkAdapterConfiguration through WMI and keeps the MacAddress of the
        /// first adapter whose IPEnabled is true, then strips the colons, so 00:1A:2B:3C:4D:5E
        /// becomes 001A2B3C4D5E. Later adapters are still visited so that each ManagementObject is
        /// disposed. With no IP-enabled adapter, or on any WMI exception, the result is an empty
        /// string.
        /// </summary>
        public static string GetMacAddressID()
        {
            try
            {
                var mbs = new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances();
                String Info = string.Empty;
                foreach (ManagementObject mo in mbs)
                {
                    // The Info == string.Empty test runs first, so once a MAC is captured the
                    // IPEnabled cast is skipped for the remaining adapters.
                    if (Info == string.Empty && (bool)mo["IPEnabled"]) Info = mo["MacAddress"].ToString();
                    mo.Dispose();
                }

                return Info.Replace(":", "");
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        private static async Task MainAsync(string[] args)
        {
        }
        /// <summary>
        /// Handles the PDF pass for this machine's LogsScan rows whose Value1 is null. It returns
        /// false when there are none or when the outer try fails, and true after the loop. Each row
        /// runs in its own try, so a failure affects only that row.
        /// </summary>
        private static Task<bool> ProcessSyncPdfAsync(PetaPoco.Database db, string cpuId)
        {
            List<LogsScan> logScan = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Value1 IS NULL AND HardwareID = @0", cpuId);
            if (logScan == null || logScan.Count == 0)
            {
                return Task.FromResult(false);
            }
            try
            {
                // Passed as baseFolder to Service.GetFolderin together with the source folder and
                // destination root.
                string baseFolder = @"FOLDERIN\";
                if (logScan != null && logScan.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF  " + cpuId + "  số folder : (" + logScan.Count + ")");

                foreach (LogsScan item in logScan)
                {
                    try
                    {
                        if (item != null)
                        {
                            // Scheduled mode applies only when immediate sync is off, scheduled
                            // sync is on and a time is set. Every other combination, including
                            // both flags off or a scheduled row with a null time, falls to the
                            // else branch and syncs at once.
                            if (!item.DongBoLapTucPDF && item.DongBoTheoLichPDF && item.GioDongBoPDF != null)
                            {
                                // Before the scheduled time nothing happens and Value1 stays null,
                                // so the row is fetched again on the next run: a GioDongBoPDF of
                                // 17:30 is skipped at 09:00 and at 00:10, and handled at 18:00.
                                string logPDFpath = item.PathPDF;
                                // Chỉ thực hiện sau giờ đồng bộ
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoPDF))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF theo lịch" + cpuId + "  folder : (" + item.PathPDF + ") to " + item.Path_MauChu_PDF);
                                    // With either path empty no copy is made and no error row is
                                    // written, but the row is still marked below.
                                    if (!string.IsNullOrEmpty(logPDFpath) && !string.IsNullOrEmpty(item.Path_MauChu_PDF))
                                    {
                                        if (Directory.Exists(logPDFpath))
                                        {
                                            string folderin = Service.GetFolderin(item.PathPDF, item.Path_MauChu_PDF, baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + folderin + " baseFolder " + baseFolder);
                                            // XoaDuLieuTrenLocalPDF becomes isDelete, so each
                                            // source file is deleted only after a size-verified
                                            // copy.
                                            ProcessDirectory(logPDFpath, folderin, db, true, item.XoaDuLieuTrenLocalPDF, cpuId);
                                        }
                                        else
                                        {
                                            // A missing source folder is recorded as one ERROR row
                                            // with an empty file name and zero size instead of
                                            // being thrown, so the row is still marked done below.
                                            string message = "Không tồn tại đường dẫn : " + logPDFpath;
                                            Guid id = Guid.NewGuid();
                                            FileCoppyLog log = new FileCoppyLog()
                                            {
                                                Id = id,
                                                SourcePath = item.PathPDF,
                                                DestinationPath = item.Path_MauChu_PDF,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = message,
                                                HardwareID = cpuId
                                            };
                                            // The insert names the table and the id column and
                                            // passes autoIncrement false, so the Guid assigned
                                            // above becomes the key.
                                            db.Insert("file_coppy_log", "id", false, log);
                                            Console.WriteLine(message);
                                            Service.WriteToFile(message);

                                        }
                                    }
                                    try
                                    {
                                        string text = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                        Console.WriteLine(text);
                                        Service.WriteToFile(text);
                                        string sql = "update LogsScan set Value1 = 1 where ID = @0";
                                        // Setting Value1 to 1 removes the row from this pass's
                                        // query. It runs once the scheduled time has passed,
                                        // whatever the copy outcome, unless ProcessDirectory
                                        // threw; a failure here is only logged and leaves the row
                                        // pending.
                                        db.Execute(sql, item.ID);
                                    }
                                    catch (Exception e)
                                    {
                                        string message = "Lỗi khi cập nhật LogsScan: " + e.Message;
                                        Console.WriteLine(message);
                                        Service.WriteToFile(message);
                                    }
                                }
                            }
                            else
                            {
                                // Immediate branch: the copy runs now if both paths are set, and
                                // the row is marked below even when the paths are empty or the
                                // folder is missing.
                                if (!string.IsNullOrEmpty(item.PathPDF) && !string.IsNullOrEmpty(item.Path_MauChu_PDF))
                                {
                                    string logPDFpath = item.PathPDF;
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức " + cpuId + "  folder : (" + item.PathPDF + ") to " + item.Path_MauChu_PDF);
                                    if (Directory.Exists(logPDFpath))
                                    {
                                        string folderin = Service.GetFolderin(item.PathPDF, item.Path_MauChu_PDF, baseFolder);
                                        Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + folderin + "  baseFolder " + baseFolder);
                                        ProcessDirectory(logPDFpath, folderin, db, true, item.XoaDuLieuTrenLocalPDF, cpuId);
                                    }
                                    else
                                    {
                                        string message = "Không tồn tại đường dẫn : " + logPDFpath;
                                        Guid id = Guid.NewGuid();
                                        FileCoppyLog log = new FileCoppyLog()
                                        {
                                            Id = id,
                                            SourcePath = logPDFpath,
                                            DestinationPath = item.Path_MauChu_PDF,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = message,
                                            HardwareID = cpuId
                                        };
                                        db.Insert("file_coppy_log", "id", false, log);
                                        Console.WriteLine(message);
                                        Service.WriteToFile(message);
                                    }

                                }
                                try
                                {
                                    //Cập lại log
                                    string text = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                    Console.WriteLine(text);
                                    Service.WriteToFile(text);
                                    string sql = "update LogsScan set Value1 = 1 where ID = @0";
                                    // Same marker update as the scheduled branch; if it fails the
                                    // row stays pending and its files are examined again next run,
                                    // where ProcessFile skips copies already logged as SUCCESS.
                                    db.Execute(sql, item.ID);
                                }
                                catch (Exception e)
                                {
                                    string message = "Lỗi khi cập nhật LogsScan: " + e.Message;
                                    Console.WriteLine(message);
                                    Service.WriteToFile(message);
                                }
                            }

                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures for a single row, such as a TimeSpan.Parse format error
                        // or a directory error rethrown by ProcessDirectory, before the marker
                        // update; the loop continues with the next row.
                        string message = string.Format("Lỗi trong logScan: {0} {1}", ex.Message, ex.InnerException);
                        Console.WriteLine(message);
                        Service.WriteToFile(message);
                    }
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Reached only for exceptions escaping the per-row try; the pass then returns
                // false.
                string message = string.Format("Lỗi ở đây Error: {0} {1}", ex.Message, ex.InnerException);
                Console.WriteLine(message);
                Service.WriteToFile(message);
                return Task.FromResult(false);
            }
        }
        /// <summary>
        /// Same flow as the PDF pass, but for the ChinhLy fields: rows are selected by a null
        /// Value2, PathPDFChinhLy is copied under the FOLDERIN\ marker into
        /// Path_MauChu_PDF_ChinhLy, and Value2 is set to 1. Per-row failures here go only to the
        /// log file, not the console.
        /// </summary>
        private static Task<bool> ProcessSyncPdfChinhLyAsync(PetaPoco.Database db, string cpuId)
        {
            List<LogsScan> logScan = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Value2 IS NULL AND HardwareID = @0", cpuId);
            if (logScan == null || logScan.Count == 0)
            {
                return Task.FromResult(false);
            }
            try
            {
                string baseFolder = @"FOLDERIN\";
                if (logScan != null && logScan.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF chỉnh lý  " + cpuId + "  số folder : (" + logScan.Count + ")");

                foreach (LogsScan item in logScan)
                {
                    try
                    {
                        if (item != null)
                        {
                            if (!item.DongBoLapTucPDF_ChinhLy && item.DongBoTheoLichPDF_ChinhLy && item.GioDongBoPDF_ChinhLy != null)
                            {
                                // Scheduled rows wait until the time of day reaches
                                // GioDongBoPDF_ChinhLy and stay pending until then.
                                string logPDFpath = item.PathPDFChinhLy;
                                // Chỉ thực hiện sau giờ đồng bộ
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoPDF_ChinhLy))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF theo lịch" + cpuId + "  folder : (" + item.PathPDFChinhLy + ") to " + item.Path_MauChu_PDF_ChinhLy);
                                    if (!string.IsNullOrEmpty(logPDFpath) && !string.IsNullOrEmpty(item.Path_MauChu_PDF_ChinhLy))
                                    {
                                        if (Directory.Exists(logPDFpath))
                                        {
                                            string folderin = Service.GetFolderin(item.PathPDFChinhLy, item.Path_MauChu_PDF_ChinhLy, baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + folderin + " baseFolder " + baseFolder);
                                            // XoaDuLieuTrenLocalPDF_ChinhLy decides whether
                                            // sources are deleted after verified copies.
                                            ProcessDirectory(logPDFpath, folderin, db, true, item.XoaDuLieuTrenLocalPDF_ChinhLy, cpuId);
                                        }
                                        else
                                        {
                                            string message = "Không tồn tại đường dẫn : " + logPDFpath;
                                            Guid id = Guid.NewGuid();
                                            FileCoppyLog log = new FileCoppyLog()
                                            {
                                                Id = id,
                                                SourcePath = item.PathPDFChinhLy,
                                                DestinationPath = item.Path_MauChu_PDF_ChinhLy,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = message,
                                                HardwareID = cpuId
                                            };
                                            db.Insert("file_coppy_log", "id", false, log);
                                            Console.WriteLine(message);
                                            Service.WriteToFile(message);
                                        }
                                    }
                                    try
                                    {
                                        string text = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF_ChinhLy + " - " + item.GioDongBoPDF_ChinhLy;
                                        Console.WriteLine(text);
                                        Service.WriteToFile(text);
                                        // Value2, not Value1, is this pass's marker, so a row can
                                        // still be pending here after its PDF pass is done.
                                        string sql = "update LogsScan set Value2 = 1 where ID = @0";
                                        db.Execute(sql, item.ID);
                                    }
                                    catch (Exception e)
                                    {
                                        string message = "Lỗi khi cập nhật LogsScan: " + e.Message;
                                        Console.WriteLine(message);
                                        Service.WriteToFile(message);
                                    }
                                }
                            }
                            else
                            {
                                // Immediate branch, also taken when neither flag is set or no time
                                // is given.
                                if (!string.IsNullOrEmpty(item.PathPDFChinhLy) && !string.IsNullOrEmpty(item.Path_MauChu_PDF_ChinhLy))
                                {
                                    string logPDFpath = item.PathPDFChinhLy;
                                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức " + cpuId + "  folder : (" + item.PathPDFChinhLy + ") to " + item.Path_MauChu_PDF_ChinhLy);
                                    if (Directory.Exists(logPDFpath))
                                    {
                                        string folderin = Service.GetFolderin(item.PathPDFChinhLy, item.Path_MauChu_PDF_ChinhLy, baseFolder);
                                        Service.WriteToFile("Đang coppy thư mục: logPDFpath " + logPDFpath + ", FULL PATH " + folderin + "  baseFolder " + baseFolder);
                                        ProcessDirectory(logPDFpath, folderin, db, true, item.XoaDuLieuTrenLocalPDF_ChinhLy, cpuId);
                                    }
                                    else
                                    {
                                        string message = "Không tồn tại đường dẫn : " + logPDFpath;
                                        Guid id = Guid.NewGuid();
                                        FileCoppyLog log = new FileCoppyLog()
                                        {
                                            Id = id,
                                            SourcePath = logPDFpath,
                                            DestinationPath = item.Path_MauChu_PDF_ChinhLy,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = message,
                                            HardwareID = cpuId
                                        };
                                        db.Insert("file_coppy_log", "id", false, log);
                                        Console.WriteLine(message);
                                        Service.WriteToFile(message);
                                    }

                                }
                                try
                                {
                                    //Cập lại log
                                    string text = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF_ChinhLy + " - " + item.GioDongBoTIFF;
                                    Console.WriteLine(text);
                                    Service.WriteToFile(text);
                                    string sql = "update LogsScan set Value2 = 1 where ID = @0";
                                    db.Execute(sql, item.ID);
                                }
                                catch (Exception e)
                                {
                                    string message = "Lỗi khi cập nhật LogsScan: " + e.Message;
                                    Console.WriteLine(message);
                                    Service.WriteToFile(message);
                                }
                            }

                            
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Lỗi trong logScan: {0} {1}", ex.Message, ex.InnerException);
                        Service.WriteToFile(message);
                    }
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                string message = string.Format("Lỗi ProcessSyncPdfChinhLyAsync : {0} {1}", ex.Message, ex.InnerException);
                Service.WriteToFile(message);
                return Task.FromResult(false);
            }
        }
        /// <summary>
        /// Same flow for TIFF: rows with a null Text1 are selected, PathTIFF is copied to
        /// Path_MauChu_TIFF, and Text1 is set to the text '1'. It returns false when there are no
        /// rows or the outer try fails, and true otherwise.
        /// </summary>
        private static Task<bool> ProcessSyncTifAsync(PetaPoco.Database db, string cpuId)
        {
            List<LogsScan> logScan = db.Fetch<LogsScan>("SELECT * FROM LogsScan WHERE Text1 IS NULL AND HardwareID = @0", cpuId);
            if (logScan == null || logScan.Count == 0)
            {
                return Task.FromResult(false);
            }
            try
            {
                // TIFF rows use a deeper marker than the two PDF passes, FOLDERIN\tif\, when the
                // destination folder is resolved.
                string baseFolder = @"FOLDERIN\tif\";
                if (logScan != null && logScan.Count > 0)
                    Service.WriteToFile("Bắt đầu đồng bộ PDF ngay lập tức  " + cpuId + " số  folder : (" + logScan.Count + ")");
                foreach (LogsScan item in logScan)
                {
                    try
                    {
                        if (item != null)
                        {
                            if (!item.DongBoLapTucTIFF && item.DongBoTheoLichTIFF && item.GioDongBoTIFF != null)
                            {
                                // Waits for GioDongBoTIFF in the same way; before that time the
                                // row keeps Text1 null.
                                string logTIFpath = item.PathTIFF;
                                // Chỉ thực hiện sau giờ đồng bộ
                                if (DateTime.Now.TimeOfDay >= TimeSpan.Parse(item.GioDongBoTIFF))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ TIFF theo lịch " + cpuId + "  folder : (" + item.PathTIFF + ") to " + item.Path_MauChu_TIFF);
                                    if (!string.IsNullOrEmpty(logTIFpath) && !string.IsNullOrEmpty(item.Path_MauChu_TIFF))
                                    {
                                        if (Directory.Exists(logTIFpath))
                                        {
                                            Service.WriteToFile("Đang coppy thư mục: " + logTIFpath);
                                            string folderin = Service.GetFolderin(logTIFpath, item.Path_MauChu_TIFF,baseFolder);
                                            Service.WriteToFile("Đang coppy thư mục: logTIFpath " + logTIFpath + ", FULL PATH " + folderin + "  baseFolder " + baseFolder);
                                            ProcessDirectory(logTIFpath, folderin, db, true, item.XoaDuLieuTrenLocalTIFF, cpuId);
                                        }
                                        else
                                        {
                                            string message = "Không tồn tại đường dẫn : " + logTIFpath;
                                            Guid id = Guid.NewGuid();
                                            FileCoppyLog log = new FileCoppyLog()
                                            {
                                                Id = id,
                                                SourcePath = logTIFpath,
                                                DestinationPath = item.Path_MauChu_TIFF,
                                                FileName = "",
                                                FileSize = 0,
                                                CopyStatus = "ERROR",
                                                CopiedAt = DateTime.Now,
                                                ErrorMessage = message,
                                                HardwareID = cpuId
                                            };
                                            db.Insert("file_coppy_log", "id", false, log);
                                            Console.WriteLine(message);
                                            Service.WriteToFile(message);
                                        }

                                    }
                                    try
                                    {
                                        //Cập lại log
                                        string text = "Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF;
                                        Console.WriteLine(text);
                                        Service.WriteToFile(text);
                                        // The '1' is quoted because Text1 holds text; once it is
                                        // set, the TIFF query's IS NULL test no longer returns the
                                        // row.
                                        string sql = "update LogsScan set Text1 = '1' where ID = @0";
                                        db.Execute(sql, item.ID);
                                    }
                                    catch (Exception e) {
                                        Service.WriteToFile("Lỗi khi cập nhật LogsScan: " + e.Message);
                                    }
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(item.PathTIFF) && !string.IsNullOrEmpty(item.Path_MauChu_TIFF))
                                {
                                    Service.WriteToFile("Bắt đầu đồng bộ TIFF ngay lập tức " + cpuId + "  folder : (" + item.PathTIFF + ") to " + item.Path_MauChu_TIFF);
                                    string logTIFpath = item.PathTIFF;
                                    if (Directory.Exists(item.PathTIFF))
                                    {
                                        string folderin = Service.GetFolderin(logTIFpath, item.Path_MauChu_TIFF, baseFolder);

                                        Service.WriteToFile("Đang coppy thư mục: logTIFpath " + logTIFpath + ", FULL PATH " + folderin + "  baseFolder " + baseFolder);
                                        ProcessDirectory(logTIFpath, folderin, db, true, item.XoaDuLieuTrenLocalTIFF, cpuId);
                                    }
                                    else
                                    {
                                        string message = "Không tồn tại đường dẫn : " + item.PathTIFF;
                                        Guid id = Guid.NewGuid();
                                        FileCoppyLog log = new FileCoppyLog()
                                        {
                                            Id = id,
                                            SourcePath = logTIFpath,
                                            DestinationPath = item.Path_MauChu_TIFF,
                                            FileName = "",
                                            FileSize = 0,
                                            CopyStatus = "ERROR",
                                            CopiedAt = DateTime.Now,
                                            ErrorMessage = message,
                                            HardwareID = cpuId
                                        };
                                        db.Insert("file_coppy_log", "id", false, log);
                                        Console.WriteLine(message);
                                        Service.WriteToFile(message);
                                    }

                                }
                                try
                                {
                                    //Cập lại log
                                    Service.WriteToFile("Đang đồng bộ LogsScan: " + item.GioDongBoPDF + " - " + item.GioDongBoTIFF);
                                    string sql = "update LogsScan set Text1 = '1' where ID = @0";
                                    // Marks the row even when the copy was skipped for empty paths
                                    // or a missing folder; only an exception before this point,
                                    // such as one rethrown by ProcessDirectory, leaves it pending.
                                    db.Execute(sql, item.ID);
                                }
                                catch (Exception e)
                                {
                                    string message = "Lỗi khi cập nhật LogsScan: " + e.Message;
                                    Console.WriteLine(message);
                                    Service.WriteToFile(message);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Per-row failures are logged to the console and the file, and leave Text1
                        // null for a retry on the next run.
                        string message = string.Format("Lỗi ở trong logScan: {0} {1}", ex.Message, ex.InnerException);
                        Console.WriteLine(message);
                        Service.WriteToFile(message);
                    }
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                string message = string.Format("Lỗi ở đây Error: {0} {1}", ex.Message, ex.InnerException);
                Console.WriteLine(message);
                Service.WriteToFile(message);
                return Task.FromResult(false);
            }
        }
        /// <summary>
        /// Reads ProcessorId from the first Win32_Processor instance through WMI; the break keeps
        /// only that one. A null property yields the fallback text, while a WMI exception is
        /// printed and leaves the initial empty string.
        /// </summary>
        private static string GetCpuId()
        {
            string cpuId = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select ProcessorId from Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    cpuId = obj["ProcessorId"]?.ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Lỗi: " + ex.Message);
            }
            return cpuId ?? "Không thể lấy CPU ID";
        }
        /// <summary>
        /// Copies the files of sourcePath into targetPath first, then for each subdirectory creates
        /// a folder of the same name under targetPath and recurses, so the tree is mirrored: a
        /// source A holding x.pdf and B\y.pdf, copied to target T, gives T\x.pdf and T\B\y.pdf.
        /// Only files are deleted, through ProcessFile when isDelete is set, and source folders
        /// stay in place. isDelete and cpuId reach every level unchanged.
        /// </summary>
        static void ProcessDirectory(string sourcePath, string targetPath, Database db, bool isRootDirectory = true, bool isDelete = true, string cpuId = "")
        {
            try
            {
                WriteToFile("Bắt đầu xử lý thư mục: " + sourcePath);
                WriteToFile("Thư mục đích: " + targetPath);

                // Process files in the current directory
                var files = Directory.GetFiles(sourcePath);
                WriteToFile($"Tìm thấy {files.Length} file trong thư mục: {sourcePath}");
                
                foreach (string sourceFile in files)
                {
                    // ProcessFile handles its own exceptions, so one failing file does not stop
                    // the others in this folder.
                    ProcessFile(sourceFile, targetPath, db, isDelete, cpuId);
                }

                // Process subdirectories with the same structure
                var subdirectories = Directory.GetDirectories(sourcePath);
                WriteToFile($"Tìm thấy {subdirectories.Length} thư mục con trong: {sourcePath}");

                if (subdirectories.Length > 0)
                {
                    // Directory.GetDirectories returns full paths; Path.GetFileName takes the last
                    // segment to name the matching target folder.
                    foreach (string subdirectory in subdirectories)
                    {
                        // Get the subdirectory name without the full path
                        string subdirName = Path.GetFileName(subdirectory);
                        WriteToFile($"Đang xử lý thư mục con: {subdirName} từ {subdirectory}");
                        
                        // Create the corresponding directory in target path
                        string targetSubdir = Path.Combine(targetPath, subdirName);
                        WriteToFile($"Tạo thư mục đích cho thư mục con tại: {targetSubdir}");

                        // Ensure the target directory exists
                        if (!Directory.Exists(targetSubdir))
                        {
                            // Creating the folder before recursing gives File.Copy in ProcessFile
                            // an existing destination; the folder is created even when the
                            // subdirectory holds no files.
                            Directory.CreateDirectory(targetSubdir);
                            WriteToFile($"Đã tạo thư mục con: {targetSubdir}");
                        }
                        else
                        {
                            WriteToFile($"Thư mục con đã tồn tại: {targetSubdir}");
                        }

                        // Recursively process the subdirectory
                        ProcessDirectory(subdirectory, targetSubdir, db, false, isDelete, cpuId);
                    }
                }
                else
                {
                    WriteToFile($"Không có thư mục con nào trong: {sourcePath}");
                }

                WriteToFile($"Đã hoàn tất xử lý thư mục: {sourcePath}");
            }
            catch (Exception ex)
            {
                WriteToFile($"Lỗi khi xử lý thư mục {sourcePath}: {ex.Message}");
                // Rethrowing after logging means an error in one subdirectory aborts its remaining
                // siblings and every enclosing level, and the calling pass then skips the row's
                // marker update.
                throw;
            }
        }
        /// <summary>
        /// Copies one file into targetPath under the same name and tracks it by a Guid row in
        /// file_coppy_log. The row is inserted as PROCESSING before File.Copy, then updated to
        /// SUCCESS when the destination exists with the same length, or to ERROR otherwise. A crash
        /// between insert and update leaves PROCESSING, which does not count as done.
        /// </summary>
        static void ProcessFile(string sourceFile, string targetPath, Database db, bool isDelete, string cpuId)
        {
            Guid id = Guid.NewGuid();

            try
            {
                string fileName = Path.GetFileName(sourceFile);
                string destFile = Path.Combine(targetPath, fileName);

                WriteToFile($"Bắt đầu kiểm tra file: {fileName}");

                // Kiểm tra hardwareID
                bool isExists = db.Exists<FileCoppyLog>("source_path = @0 AND copy_status = @1 AND HardwareID = @2", sourceFile, "SUCCESS", cpuId);

                // A SUCCESS row for the same full source path and hardware id means this machine
                // already copied the file, so it is skipped without logging; ERROR or PROCESSING
                // rows do not block a retry. A new file later placed at the same path is also
                // skipped.
                if (isExists)
                {
                    return;
                }

                WriteToFile($"Bắt đầu sao chép file: {fileName}");

                // Lưu file vào db
                FileInfo fileInf = new FileInfo(sourceFile);
                // FileSize records the source length measured before the copy; the check below
                // reads both lengths again afterwards.
                FileCoppyLog log = new FileCoppyLog
                {
                    Id = id,
                    SourcePath = sourceFile,
                    DestinationPath = destFile,
                    FileName = fileName,
                    FileSize = fileInf.Length,
                    CopyStatus = "PROCESSING",
                    CopiedAt = DateTime.Now,
                    HardwareID = cpuId
                };
                // Inserted before the copy so that a row with this Guid exists for every later
                // Update, including the one in the catch block.
                db.Insert("file_coppy_log", "id", false, log);

                // Sao chép file đến đích
                File.Copy(sourceFile, destFile, true);
                // File.Copy overwrites an existing destination of the same name, so a rerun
                // replaces earlier copies.
                WriteToFile($"Coppy thành công file: {fileName} to {destFile}");

                // Kiểm tra file đích tồn tại
                if (File.Exists(destFile)) {
                    // Kiểm tra kích thước file nguồn và đích
                    FileInfo sourceInfo = new FileInfo(sourceFile);
                    FileInfo destInfo = new FileInfo(destFile);
                    
                    // Equal byte lengths are the only check made; the contents are not compared.
                    if (sourceInfo.Length == destInfo.Length)
                    {
                        // Xóa file nguồn nếu được yêu cầu
                        if (isDelete)
                        {
                            // The source is removed only after the length check passes; if the
                            // delete throws, the catch block marks the row ERROR even though the
                            // destination copy exists.
                            File.Delete(sourceFile);
                            WriteToFile($"Đã xoá thành công tệp nguồn: {fileName}");
                        }
                        log.CopyStatus = "SUCCESS";
                        // This Update writes every mapped column of log, including CopiedAt as set
                        // before the copy.
                        db.Update("file_coppy_log", "id", log);
                    }
                    else
                    {
                        string message = $"Lỗi: Kích thước file không khớp cho file {fileName}. Source: {sourceInfo.Length} bytes, Destination: {destInfo.Length} bytes";
                        WriteToFile(message);
                        log.CopyStatus = "ERROR";
                        log.ErrorMessage = message;
                        db.Update("file_coppy_log", "id", log);
                    }
                }
                else
                {
                    string message = $"Lỗi: Không tìm thấy file đích sau khi copy {fileName}";
                    WriteToFile(message);
                    log.CopyStatus = "ERROR";
                    log.ErrorMessage = message;
                    db.Update("file_coppy_log", "id", log);
                }
            }
            catch (Exception ex)
            {
                string message = $"Lỗi coppy file {sourceFile}: {ex.Message}";
                Console.WriteLine(message);
                WriteToFile(message);

                // Lưu ERROR log vào db dựa trên id
                FileCoppyLog log = new FileCoppyLog
                {
                    Id = id,
                    SourcePath = sourceFile,
                    CopyStatus = "ERROR",
                    FileName = Path.GetFileName(sourceFile),
                    ErrorMessage = message
                };
                // Only copy_status and error_message are updated on the row with this id, so the
                // size and paths from the insert are kept. If the failure came before the insert,
                // for example in the Exists query or in FileInfo, no row has this id and nothing
                // is stored.
                db.Update("file_coppy_log", "id", log, new[] { "copy_status", "error_message" });

                WriteToFile("Lỗi khi coppy file: " + Path.GetFileName(sourceFile) + ",ex.message:" + message);
            }
        }
        /// <summary>
        /// Blocks the calling thread for x seconds, so x = 5 sleeps 5000 ms. x * 1000 is int
        /// arithmetic, so values above 2,147,483 wrap in the default unchecked context.
        /// </summary>
        public static void Waitdelay(int x)
        {
            System.Threading.Thread.Sleep(x * 1000);
        }
        /// <summary>
        /// Appends the message and the current long time, as "message - time", to a text file named
        /// for the current day (day-month-year) in the process's current working directory. Unlike
        /// WriteToFile it has no try/catch, so an I/O error such as a locked file reaches the
        /// caller.
        /// </summary>
        public static void log(string strMessage)
        {
            string date = DateTime.Now.ToString("dd-MM-yyyy");
            /*Filepath*/
            string curentDirectory = System.IO.Directory.GetCurrentDirectory();
            string strLogFilePath = curentDirectory + "\\" + date + ".txt";
            StreamWriter fileWriter = System.IO.File.AppendText(strLogFilePath);
            fileWriter.WriteLine("{0} - {1}", strMessage, DateTime.Now.ToLongTimeString());
            fileWriter.Close();
        }
        /// <summary>
        /// Compiled regular expression for performance.
        /// </summary>
        static Regex _htmlRegex = new Regex("<.*?>", RegexOptions.Compiled);
        /// <summary>
        /// Remove HTML from string with compiled Regex.
        /// </summary>
        public static string StripTagsRegexCompiled(string source)
        {
            // The lazy .*? stops at the first '>', so "<b>Hi</b>" becomes "Hi"; because '.' does
            // not match newlines, a tag split across lines is kept.
            return _htmlRegex.Replace(source, string.Empty);
        }
        /// <summary>
        /// Uses the same daily file and line format as log, but every exception is swallowed so a
        /// logging failure never interrupts a copy or a pass; a new writer is opened and closed for
        /// each line.
        /// </summary>
        public static void WriteToFile(string text)
        {
            try
            {
                string date = DateTime.Now.ToString("dd-MM-yyyy");
                /*Filepath*/
                string curentDirectory = System.IO.Directory.GetCurrentDirectory();
                string strLogFilePath = curentDirectory + "\\" + date + ".txt";
                StreamWriter fileWriter = System.IO.File.AppendText(strLogFilePath);
                fileWriter.WriteLine("{0} - {1}", text, DateTime.Now.ToLongTimeString());
                fileWriter.Close();
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Scans once with an inside flag: characters after '&lt;' are dropped until '&gt;', and
        /// both brackets are dropped too, so "a&lt;b&gt;c&lt;/b&gt;" gives "ac". A '&gt;' outside a
        /// tag is also removed, so "1 &gt; 0" gives "1  0", and an unclosed '&lt;' drops the rest
        /// of the string. The buffer is sized to source.Length because the output is never longer;
        /// a null source throws.
        /// </summary>
        public static string StripTagsCharArray(string source)
        {
            char[] array = new char[source.Length];
            int arrayIndex = 0;
            bool inside = false;

            for (int i = 0; i < source.Length; i++)
            {
                char let = source[i];
                if (let == '<')
                {
                    inside = true;
                    continue;
                }
                if (let == '>')
                {
                    inside = false;
                    continue;
                }
                if (!inside)
                {
                    array[arrayIndex] = let;
                    arrayIndex++;
                }
            }
            return new string(array, 0, arrayIndex);
        }
        /// <summary>
        /// Finds baseFolder in logPDFpath ignoring case and appends whatever follows it to
        /// targetRoot, creating that folder. With logPDFpath D:\Scan\FOLDERIN\Dept\Box1, baseFolder
        /// FOLDERIN\ and targetRoot E:\Out, the remainder is Dept\Box1 and the result is
        /// E:\Out\Dept\Box1. Only the first occurrence counts, and a path ending exactly in
        /// FOLDERIN\ leaves an empty remainder, so targetRoot itself is returned.
        /// </summary>
        public static string GetFolderin(string logPDFpath, string targetRoot, string baseFolder)
        {
            // Tìm vị trí của FOLDERIN trong đường dẫn
            int index = logPDFpath.IndexOf(baseFolder, StringComparison.OrdinalIgnoreCase);
            // When the marker is absent, as in D:\Scan\FOLDERIN without the trailing backslash,
            // the whole folder is copied straight into targetRoot, which is created first.
            if (index == -1)
            {
                Console.WriteLine("Không tìm thấy thư mục gốc FOLDERIN trong đường dẫn.");
                Directory.CreateDirectory(targetRoot);
                return targetRoot; // Nếu không tìm thấy thì chép thẳng vào targetRoot
            }

            // Cắt phần từ FOLDERIN trở đi
            string relativePath = logPDFpath.Substring(index + baseFolder.Length);

            // Tạo đường dẫn đầy đủ trong thư mục đích
            string fullTargetPath = Path.Combine(targetRoot, relativePath);

            // Nếu chưa có thư mục thì tạo
            if (!Directory.Exists(fullTargetPath))
            {
                Directory.CreateDirectory(fullTargetPath);
                Console.WriteLine("Đã tạo thư mục: " + fullTargetPath);
            }
            else
            {
                Console.WriteLine("Thư mục đã tồn tại: " + fullTargetPath);
            }
            return fullTargetPath;
        }
        /// <summary>
        /// Sends a GET request to a WHOIS lookup endpoint with the domain appended unencoded to the
        /// query string and responsetype=json, and returns the whole response body as text. The
        /// request and its proxy use the process's default Windows credentials, with a new cookie
        /// container on each call. GetResponse throws a WebException on error status codes or
        /// network failures, which this method does not catch.
        /// </summary>
        public static string getDomain(string domain)
        {
            CookieContainer cookies = new CookieContainer();
            HttpWebRequest request = null;
            String url = "https://daily.pavietnam.vn/interface.php?cmd=get_whois" +
                        "&username=YOUR_USERNAME" +
                        "&apikey=YOUR_API_KEY" +
                        "&domain=" + domain +
                        "&responsetype=json";
            request = WebRequest.Create(url) as HttpWebRequest;
            request.UseDefaultCredentials = true;
            request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            request.CookieContainer = cookies;
            request.Accept = "text/html, application/xhtml+xml, */*";
            request.Headers.Add("Accept-Language", "en-GB");
            request.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; Trident/6.0)";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();


            string responseData;
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                responseData = streamReader.ReadToEnd();
            }
            return responseData;

        }
    }
}
