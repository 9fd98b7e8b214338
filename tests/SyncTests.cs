/*
 * Tests for the Service's three private sync methods and its start, tick and stop paths, run
 * against a SQL Server process that SqlServerFixture launches once per test class on the port from
 * the SiteSqlServer connection string. Each test inserts LogsScan rows tagged with this machine's
 * Service.GetMacAddressID(), builds source trees under its own temp root, and calls the service
 * through reflection. It then checks the copied files, the file_coppy_log rows, the flag columns
 * Value1, Value2 and Text1, and the daily log file. LogsScan is cleared per test, while
 * file_coppy_log rows are told apart by the unique root prefix.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PetaPoco;
using WindowsServiceCS;
using WindowsServiceCS.Entities;
using Xunit;

// Khởi động SQL Server giả (stubs/SqlServer) trên một file CSDL mới, cổng lấy từ App.config
public class SqlServerFixture : IDisposable
{
    /// <summary>
    /// Process ID taken from the server's startup line; Dispose kills the server by it.
    /// </summary>
    private readonly int _pid;

    public SqlServerFixture()
    {
        // The port is the text after the comma in DataSource, so "host,14330" gives "14330".
        string port = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["SiteSqlServer"]).DataSource.Split(',')[1];
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries until a folder holding "stubs" is found; the trailing
        // '/' is trimmed so GetDirectoryName moves up a level instead of only dropping the slash.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        // Each fixture passes a newly generated database file path, so test classes share no
        // database file.
        var start = new ProcessStartInfo("dotnet", $"run --project \"{root}/stubs/SqlServer\" -- {port} \"{Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        Process server = Process.Start(start);
        string line;
        // Reads output until a line with this prefix appears; only then does the constructor
        // return, so no test connects before the server has printed it.
        while (!(line = server.StandardOutput.ReadLine()).StartsWith("SQL Server stand-in"))
        {
        }
        // The last space-separated word of that line is parsed as the PID.
        _pid = int.Parse(line.Split(' ').Last());
    }

    public void Dispose()
    {
        Process.GetProcessById(_pid).Kill();
    }
}

public class SyncTests : IClassFixture<SqlServerFixture>
{
    private readonly Database _db = new Database(ConfigurationManager.AppSettings["SiteSqlServer"], "System.Data.SqlClient");
    /// <summary>
    /// Per-instance root keeps files apart between tests and lets log queries filter with LIKE
    /// root%.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public SyncTests()
    {
        // xUnit creates a new instance per test, so every test starts with an empty LogsScan.
        _db.Execute("DELETE FROM LogsScan");
    }

    /// <summary>
    /// Receives the three columns the sync methods set once a row is processed; they are nullable
    /// so an unset column reads as null.
    /// </summary>
    public class Flags
    {
        public decimal? Value1 { get; set; }
        public decimal? Value2 { get; set; }
        public string Text1 { get; set; }
    }

    // Thư mục quét <root>/scan/FOLDERIN\<folder> chứa a.pdf, b.pdf và sub/c.pdf
    private string Scan(string folder)
    {
        // The backslash stays in the text, so Scan("tif\\lot3") gives
        // <root>/scan/FOLDERIN\tif\lot3, which the TIF tests depend on.
        string path = _root + "/scan/FOLDERIN\\" + folder;
        Directory.CreateDirectory(path + "/sub");
        foreach (string file in new[] { "a.pdf", "b.pdf", "sub/c.pdf" })
            File.WriteAllText(path + "/" + file, file);
        return path;
    }

    private Guid AddRow(string columns, params object[] values)
    {
        Guid id = Guid.NewGuid();
        // @0 and @1 are taken by ID and HardwareID, so extra values start at @2: two values give
        // "@2, @3".
        string names = string.Join(", ", values.Select((v, i) => "@" + (i + 2)));
        _db.Execute($"INSERT INTO LogsScan (ID, HardwareID, {columns}) VALUES (@0, @1, {names})", new object[] { id, Service.GetMacAddressID() }.Concat(values).ToArray());
        return id;
    }

    private bool Sync(string method)
    {
        var sync = typeof(Service).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
        // The methods take the Database and the hardware ID and return Task<bool>; Result blocks
        // until the sync finishes.
        return ((Task<bool>)sync.Invoke(null, new object[] { _db, Service.GetMacAddressID() })).Result;
    }

    private Flags FlagsOf(Guid id)
    {
        // Single throws unless exactly one row has this ID.
        return _db.Fetch<Flags>("SELECT Value1, Value2, Text1 FROM LogsScan WHERE ID = @0", id).Single();
    }

    private void AssertCopied(string target)
    {
        foreach (string file in new[] { "a.pdf", "b.pdf", "sub/c.pdf" })
            Assert.Equal(file, File.ReadAllText(target + "/" + file));
    }

    private static object Invoke(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    private static object Field(object target, string field)
    {
        return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static void Until(Func<bool> done)
    {
        // Polls at most 300 times every 100 ms, about 30 seconds, then returns whether or not
        // done; the following assertions catch a timeout.
        for (int i = 0; i < 300 && !done(); i++)
            Thread.Sleep(100);
    }

    private static string DailyLog()
    {
        // The daily log is named dd-MM-yyyy.txt in the current directory.
        return File.ReadAllText(Directory.GetCurrentDirectory() + "/" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");
    }

    [Fact]
    public void PdfSync_CopiesTheTree_LogsEachFile_AndSetsValue1()
    {
        // DongBoLapTucPDF true makes the row due at once, whatever the hour.
        Guid id = AddRow("PathPDF, Path_MauChu_PDF, DongBoLapTucPDF", Scan("lot1"), _root + "/master", true);

        Assert.True(Sync("ProcessSyncPdfAsync"));

        // The target is the master path plus the source folder's last segment, with the sub tree
        // kept.
        AssertCopied(_root + "/master/lot1");
        var logs = _db.Fetch<FileCoppyLog>("SELECT * FROM file_coppy_log WHERE source_path LIKE @0", _root + "%");
        Assert.Equal(3, logs.Count);
        // One SUCCESS row per file, three including sub/c.pdf, each with an empty HardwareID.
        Assert.All(logs, l => { Assert.Equal("SUCCESS", l.CopyStatus); Assert.Equal("", l.HardwareID); });
        Assert.Equal(1m, FlagsOf(id).Value1);
        Assert.Contains("Coppy thành công file: a.pdf to " + Path.Combine(_root + "/master/lot1", "a.pdf"), DailyLog());
    }

    [Fact]
    public void PdfChinhLySync_CopiesTheTree_AndSetsValue2()
    {
        Guid id = AddRow("PathPDFChinhLy, Path_MauChu_PDF_ChinhLy, DongBoLapTucPDF_ChinhLy", Scan("cl"), _root + "/master", true);

        Sync("ProcessSyncPdfChinhLyAsync");

        AssertCopied(_root + "/master/cl");
        Assert.Equal(1m, FlagsOf(id).Value2);
    }

    [Fact]
    public void TifSync_CopiesThePartAfterTheTifFolder_AndSetsText1()
    {
        // Under FOLDERIN\tif\ only the part after it, lot3, is appended to the master path.
        Guid id = AddRow("PathTIFF, Path_MauChu_TIFF, DongBoLapTucTIFF", Scan("tif\\lot3"), _root + "/master", true);
        // Không có "FOLDERIN\tif\" trong đường dẫn: chép thẳng vào thư mục đích, không vào thư mục làm việc
        AddRow("PathTIFF, Path_MauChu_TIFF, DongBoLapTucTIFF", Scan("tiff"), _root + "/master2", true);

        Sync("ProcessSyncTifAsync");

        AssertCopied(_root + "/master/lot3");
        AssertCopied(_root + "/master2");
        // Text1 is compared as the string "1", unlike the decimal Value1 and Value2.
        Assert.Equal("1", FlagsOf(id).Text1);
    }

    [Fact]
    public void ServiceTick_StartsSyncsAllThreeKindsSchedulesTheNextAndStops()
    {
        // A single row carries sources for all three kinds, so one tick must fill all three flags.
        Guid id = AddRow("PathPDF, Path_MauChu_PDF, PathPDFChinhLy, Path_MauChu_PDF_ChinhLy, PathTIFF, Path_MauChu_TIFF",
            Scan("pdf"), _root + "/m1", Scan("cl"), _root + "/m2", Scan("tif\\t"), _root + "/m3");
        var service = new Service();

        Invoke(service, "OnStart", new object[] { new string[0] });
        object first = Field(service, "Schedular");
        // The callback is invoked directly with null state and must finish all three syncs before
        // returning, since the checks follow at once.
        Invoke(service, "SchedularCallback", new object[] { null });

        AssertCopied(_root + "/m1/pdf");
        AssertCopied(_root + "/m2/cl");
        AssertCopied(_root + "/m3/t");
        Flags flags = FlagsOf(id);
        Assert.Equal(new object[] { 1m, 1m, "1" }, new object[] { flags.Value1, flags.Value2, flags.Text1 });
        Assert.NotNull(first);
        // A different Schedular object after the callback shows the next run was scheduled.
        Assert.NotSame(first, Field(service, "Schedular"));
        Invoke(service, "OnStop");
        Assert.Contains("RalroDex Sync File Scan started", DailyLog());
        Assert.Contains("RalroDex OnStop", DailyLog());
    }

    [Fact]
    public void StartDebug_SyncsInTheBackground()
    {
        Guid id = AddRow("PathPDF, Path_MauChu_PDF", Scan("bg"), _root + "/master");
        var service = new Service();

        service.StartDebug();
        // Vòng lặp không dừng: chờ cả ba loại đồng bộ xong hàng này, rồi huỷ và chờ nó kết thúc
        Until(() => FlagsOf(id).Text1 != null);
        ((CancellationTokenSource)Field(service, "_cts")).Cancel();
        Until(() => ((Task)Field(service, "_workerTask")).IsCompleted);

        // Cancelling must end the loop normally, not as Canceled or Faulted.
        Assert.Equal(TaskStatus.RanToCompletion, ((Task)Field(service, "_workerTask")).Status);
        Assert.Equal(1m, FlagsOf(id).Value1);
        AssertCopied(_root + "/master/bg");
    }

    [Fact]
    public void Sync_TakesOnlyRowsOfThisMachineWhoseHourHasCome()
    {
        // "00:00" has passed at any time of day, while "23:59:59" is reached only in the day's
        // last second.
        Guid due = AddRow("PathPDFChinhLy, Path_MauChu_PDF_ChinhLy, DongBoTheoLichPDF_ChinhLy, GioDongBoPDF_ChinhLy", Scan("due"), _root + "/master", true, "00:00");
        Guid later = AddRow("PathPDFChinhLy, Path_MauChu_PDF_ChinhLy, DongBoTheoLichPDF_ChinhLy, GioDongBoPDF_ChinhLy, DongBoTheoLichPDF, GioDongBoPDF, DongBoTheoLichTIFF, GioDongBoTIFF",
            Scan("later"), _root + "/master", true, "23:59:59", true, "23:59:59", true, "23:59:59");
        Guid other = Guid.NewGuid();
        // Inserted directly with another HardwareID; it must be skipped even though
        // DongBoLapTucPDF_ChinhLy is true.
        _db.Execute("INSERT INTO LogsScan (ID, HardwareID, PathPDFChinhLy, Path_MauChu_PDF_ChinhLy, DongBoLapTucPDF_ChinhLy) VALUES (@0, @1, @2, @3, @4)",
            other, "AABBCCDDEEFF", Scan("other"), _root + "/master", true);

        Assert.True(Sync("ProcessSyncPdfChinhLyAsync"));
        // Runs of the other two kinds, results ignored, before all three are expected to find
        // nothing.
        Sync("ProcessSyncPdfAsync");
        Sync("ProcessSyncTifAsync");

        // Chỉ còn hàng chưa tới giờ: không báo còn việc, để vòng lặp không quay mãi
        Assert.All(new[] { "ProcessSyncPdfAsync", "ProcessSyncPdfChinhLyAsync", "ProcessSyncTifAsync" }, method => Assert.False(Sync(method)));
        AssertCopied(_root + "/master/due");
        Assert.Equal(1m, FlagsOf(due).Value2);
        Assert.Null(FlagsOf(later).Value2);
        Assert.Null(FlagsOf(other).Value2);
        // Rows that are not due or belong to another machine leave no target folder.
        Assert.False(Directory.Exists(_root + "/master/later"));
        Assert.False(Directory.Exists(_root + "/master/other"));
    }

    [Fact]
    public void MissingSourceFolder_LogsOneErrorToTheMasterPath_AndStillSetsTheFlag()
    {
        // The source folder is never created; "00:00" makes the row due.
        Guid id = AddRow("PathPDF, Path_MauChu_PDF, DongBoTheoLichPDF, GioDongBoPDF", _root + "/scan/FOLDERIN\\none", _root + "/master", true, "00:00");

        Sync("ProcessSyncPdfAsync");

        // One ERROR row for the whole missing folder, with the master path itself as destination,
        // not master/none.
        var log = _db.Fetch<FileCoppyLog>("SELECT * FROM file_coppy_log WHERE source_path LIKE @0", _root + "%").Single();
        Assert.Equal("ERROR", log.CopyStatus);
        Assert.Contains("Không tồn tại đường dẫn", log.ErrorMessage);
        Assert.Equal(_root + "/master", log.DestinationPath);
        // The flag is set even after the error.
        Assert.Equal(1m, FlagsOf(id).Value1);
    }

    [Fact]
    public void FileAlreadyCopied_IsNotCopiedAgain()
    {
        string source = Scan("done");
        // An existing SUCCESS row for a.pdf with this machine's ID makes the sync skip that file;
        // autoIncrement is false because the Guid key is supplied.
        _db.Insert("file_coppy_log", "id", false, new FileCoppyLog { Id = Guid.NewGuid(), SourcePath = source + "/a.pdf", CopyStatus = "SUCCESS", CopiedAt = DateTime.Now, HardwareID = Service.GetMacAddressID() });
        AddRow("PathPDF, Path_MauChu_PDF, DongBoLapTucPDF", source, _root + "/master", true);

        Sync("ProcessSyncPdfAsync");

        Assert.False(File.Exists(_root + "/master/done/a.pdf"));
        Assert.True(File.Exists(_root + "/master/done/b.pdf"));
        // The skipped file gains no second log row.
        Assert.Single(_db.Fetch<FileCoppyLog>("SELECT * FROM file_coppy_log WHERE source_path = @0", source + "/a.pdf"));
    }

    [Fact]
    public void SourceIsDeletedAfterCopy_OnlyWhenTheRowAsks()
    {
        string kept = Scan("tif\\kept"), deleted = Scan("tif\\deleted");
        // XoaDuLieuTrenLocalTIFF false for the kept tree and true for the deleted one.
        AddRow("PathTIFF, Path_MauChu_TIFF, DongBoLapTucTIFF, XoaDuLieuTrenLocalTIFF", kept, _root + "/master", true, false);
        AddRow("PathTIFF, Path_MauChu_TIFF, DongBoLapTucTIFF, XoaDuLieuTrenLocalTIFF", deleted, _root + "/master", true, true);

        Sync("ProcessSyncTifAsync");

        AssertCopied(_root + "/master/kept");
        AssertCopied(_root + "/master/deleted");
        // Both trees are copied, but only the row with the flag set loses its source files.
        Assert.True(File.Exists(kept + "/sub/c.pdf"));
        Assert.False(File.Exists(deleted + "/sub/c.pdf"));
    }
}
