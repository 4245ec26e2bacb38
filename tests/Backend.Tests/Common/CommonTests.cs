/*
 * Exercises the shared backend helpers in isolation: configuration loading, the SQLite context and
 * its transaction wrapper, pagination clamping, joystick maths, file logging and localization
 * lookup. Each database or logging test gets a fresh temporary folder from TempFolder, and the
 * logger from NewLogger writes only there, so the tests share no files. The SQLite tests check
 * SqliteContext through its result objects (IsSuccess, RowsAffected, Value, Exception) rather than
 * by catching exceptions.
 */
using MELVANOR.Common.Configs;
using MELVANOR.Common.Controls;
using MELVANOR.Common.Database.Helpers;
using MELVANOR.Common.Database.Implementations;
using MELVANOR.Common.Database.Models;
using MELVANOR.Common.Helpers;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Localization.Implementations;
using MELVANOR.Common.Logging.Implementations;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Backend.Tests.Common;

public class CommonTests
{
    /// <summary>
    /// Debug level with the console sink off, so every Info and Error call in these tests ends up
    /// only in log files under the given folder, which the logging test then reads back.
    /// </summary>
    internal static SerilogLoggerService NewLogger(string folder) =>
        new(new SerilogConfig { LogPath = folder, MinimumLevel = "Debug", EnableConsole = false });

    /// <summary>
    /// Each call creates a new, uniquely named subdirectory under the system temp path; nothing
    /// here deletes it afterwards.
    /// </summary>
    internal static string TempFolder() => Directory.CreateTempSubdirectory("backend-tests").FullName;

    [Fact]
    public void ConfigLoader_ReadsSettings_KeepsDefaultsForMissingOrBadValues()
    {
        // Expectations follow the settings ConfigLoader reads for this test run: values present
        // there replace the defaults, so changing those settings changes these assertions.
        var serilog = ConfigLoader.LoadSerilogConfig();
        Assert.Equal("Debug", serilog.MinimumLevel);
        Assert.False(serilog.EnableConsole);
        Assert.Equal(100, serilog.FileSizeLimitMB);          // "not-a-number" is ignored
        var sqlite = ConfigLoader.LoadSqliteConfig();
        Assert.Equal(30, sqlite.ConnectionTimeout);
        Assert.True(sqlite.CreateIfNotExists);
        Assert.Equal(0, ConfigLoader.LoadDumpConfig().RetentionDays);
    }

    [Fact]
    public void SqliteContext_CreatesMissingFolder_ExecutesScalarAndTable()
    {
        var folder = TempFolder();
        // The folder "missing" does not exist yet, and CreateIfNotExists is not set to false here,
        // so the context has to create the folder before it can open x.db.
        var config = new SqliteConfig { DbFilePath = Path.Combine(folder, "missing", "x.db") };
        var db = new SqliteContext(config, NewLogger(folder));

        // Two statements in one call: the table, then a first row with Hours 1.5, which gets Id 1.
        Assert.True(db.ExecuteNonQuery("CREATE TABLE T (Id INTEGER PRIMARY KEY, Hours REAL); INSERT INTO T (Hours) VALUES (1.5);").IsSuccess);
        // The parameter name carries no @ prefix while the SQL text uses @Hours; this second row
        // gets Id 2.
        var insert = db.ExecuteNonQuery("INSERT INTO T (Hours) VALUES (@Hours)", SqliteParameterHelper.CreateParameters(("Hours", 2.5)));
        Assert.Equal(1, insert.RowsAffected);
        // Worked sum: both rows exceed Min 0, so the result is 1.5 + 2.5 = 4.0.
        var (result, sum) = db.ExecuteScalar<double>("SELECT SUM(Hours) FROM T WHERE Hours > @Min", new() { ["Min"] = 0 });
        Assert.True(result.IsSuccess);
        Assert.Equal(4.0, sum);
        // Selects Id and Hours filtered on Id; Id 2 is the row inserted with a parameter, so its
        // Hours must be 2.5.
        var (_, table) = db.ExecuteDataTable(SqlBuilderHelper.BuildSelectSql("T", new List<string> { "Id", "Hours" }, new List<string> { "Id" }), new() { ["Id"] = 2 });
        Assert.Equal(2.5, table!.Rows[0]["Hours"]);
        Assert.Equal("wal", db.ExecuteScalar<string>("PRAGMA journal_mode").Value);

        // A missing table gives a failed result that carries the exception, instead of throwing
        // out of ExecuteNonQuery.
        var bad = db.ExecuteNonQuery("INSERT INTO Nope VALUES (1)");
        Assert.False(bad.IsSuccess);
        Assert.NotNull(bad.Exception);
    }

    [Fact]
    public void SqliteContext_WithoutCreateIfNotExists_ReportsMissingDatabase()
    {
        var folder = TempFolder();
        // With CreateIfNotExists false the command must fail, and the parent folder must not be
        // created as a side effect.
        var db = new SqliteContext(new SqliteConfig { DbFilePath = Path.Combine(folder, "none", "x.db"), CreateIfNotExists = false }, NewLogger(folder));
        Assert.False(db.ExecuteNonQuery("CREATE TABLE T (Id INTEGER)").IsSuccess);
        Assert.False(Directory.Exists(Path.Combine(folder, "none")));
    }

    [Fact]
    public void SqliteTransaction_CommitKeeps_RollbackDiscards()
    {
        var folder = TempFolder();
        // A raw connection tests the wrapper on its own; the table is created before any
        // transaction starts.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "t.db")}");
        connection.Open();
        Exec(connection, "CREATE TABLE T (Id INTEGER)");
        var logger = NewLogger(folder);

        // Fully qualified because Microsoft.Data.Sqlite also defines a type named
        // SqliteTransaction.
        using (var tx = new MELVANOR.Common.Database.Implementations.SqliteTransaction(connection.BeginTransaction(), logger))
        {
            Exec(connection, "INSERT INTO T VALUES (1)");
            Assert.True(tx.Commit().IsSuccess);
        }
        using (var tx = new MELVANOR.Common.Database.Implementations.SqliteTransaction(connection.BeginTransaction(), logger))
        {
            Exec(connection, "INSERT INTO T VALUES (2)");
            Assert.True(tx.Rollback().IsSuccess);
            Assert.False(tx.Commit().IsSuccess);              // already finished: reported, not thrown
        }
        // Only row 1 survives the rollback; SQLite returns COUNT(*) as a 64-bit integer, hence 1L.
        Assert.Equal(1L, new SqliteCommand("SELECT COUNT(*) FROM T", connection).ExecuteScalar());
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void Pagination_ClampsPageAndSize()
    {
        // PageIndex 0 is raised to 1, PageSize 5000 is cut to 1000, and an unset OrderBy comes
        // back as an empty string.
        var fixedPage = PaginationHelper.ValidateAndFix(new PaginationRequest { PageIndex = 0, PageSize = 5000 });
        Assert.Equal((1, 1000, ""), (fixedPage.PageIndex, fixedPage.PageSize, fixedPage.OrderBy));
        // Worked offset: (3 − 1) × 20 = 40. An invalid page and size give 0 rather than a negative
        // offset.
        Assert.Equal(40, PaginationHelper.CalculateOffset(new PaginationRequest { PageIndex = 3, PageSize = 20 }));
        Assert.Equal(0, PaginationHelper.CalculateOffset(new PaginationRequest { PageIndex = -1, PageSize = 0 }));
    }

    [Fact]
    public void Joystick_AppliesDeadZoneAndSingleAxisMode()
    {
        // Arguments are x, y, radius 50 and dead zone 0.1. The expected values equal (30/50 − 0.1)
        // / 0.9 and (40/50 − 0.1) / 0.9: the part beyond the dead zone, stretched over the
        // remaining range.
        var (dx, dy) = JoystickCalculator.CalculateOutput(30, 40, 50, 0.1, JoystickMode.DualAxis);
        Assert.Equal(0.5556, dx, 4);
        Assert.Equal(0.7778, dy, 4);
        // 2/50 and 3/50 both fall inside the 0.1 dead zone, so both outputs are zero.
        Assert.Equal((0.0, 0.0), JoystickCalculator.CalculateOutput(2, -3, 50, 0.1, JoystickMode.DualAxis));
        // SingleAxisY zeroes the horizontal output even for a deflection well outside the dead
        // zone.
        Assert.Equal(0.0, JoystickCalculator.CalculateOutput(30, 40, 50, 0.1, JoystickMode.SingleAxisY).dx);
        // (60, 80) has length 100, twice the radius, so scaling by 50/100 puts it on the circle at
        // (30, 40).
        Assert.Equal((30.0, 40.0), JoystickCalculator.ClampToRadius(60, 80, 50));
    }

    [Fact]
    public void Logger_WritesTemplatedMessageWithModuleToFile()
    {
        var folder = TempFolder();
        // ForModule tags each line with the module name in brackets; the first assertion checks
        // that tag together with the substituted template values.
        var logger = NewLogger(folder).ForModule("PlcService");
        logger.Info("Connected to {Ip}:{Port}", "127.0.0.1", 102);
        logger.Error(new InvalidOperationException("boom"), "Read failed");
        // The fresh folder must contain exactly one log-*.txt file.
        var text = ReadAllShared(Directory.GetFiles(folder, "log-*.txt").Single());
        Assert.Contains("[PlcService] Connected to 127.0.0.1:102", text);
        Assert.Contains("InvalidOperationException: boom", text);
    }

    private static string ReadAllShared(string path)
    {
        // FileShare.ReadWrite lets the file open while the logger, never disposed here, may still
        // hold it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void Localization_FindsRegisteredKey_FallsBackToKey()
    {
        var service = new LocalizationService();
        // Registers the Common assembly's resource set under the name MELVANOR.Common; after
        // Initialize the helper below resolves keys through this service.
        service.RegisterResourceSource("MELVANOR.Common", new("MELVANOR.Common.Resources.Resources", typeof(MELVANOR.Common.Resources.Resources).Assembly));
        LocalizationHelper.Initialize(service);
        Assert.Equal("Histogram Equalization", service.GetString("HistogramEqualizationProcessor_Name"));
        // The service reports an unknown key as null, while the helper falls back to the key text
        // itself.
        Assert.Null(service.GetString("No_Such_Key"));
        Assert.Equal("No_Such_Key", LocalizationHelper.Get("No_Such_Key"));
        // Formatting runs once: the argument "{0}" is inserted literally and not expanded again,
        // and {1} becomes 7.
        Assert.Equal("No_{0} 7", LocalizationHelper.Get("No_{0} {1}", "{0}", 7));
    }
}
