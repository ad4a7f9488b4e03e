/*
 * Checks the shared local files: the user store, serial counters, the print log with its CSV
 * export, and the expiry of a test build. Each store is pointed at a path in a "shared" folder
 * that does not exist yet, inside a new temporary directory deleted in Dispose.
 */
using Welvaria.Core.Labels;
using Welvaria.Core.Licensing;
using Welvaria.Core.Local;

namespace Welvaria.Core.Tests;

public sealed class LocalFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvaria-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string In(string name) => Path.Combine(_dir, "shared", name);

    [Fact]
    public void Users_sign_in_change_and_keep_an_admin()
    {
        var users = new UserStore(In("users.json"));
        // The first user becomes admin although false is passed.
        var first = users.Add("Ann", "secret1", false, UserRights.Print);
        users.Add("Bob", "secret2", false, UserRights.Print | UserRights.Design);

        Assert.True(first.IsAdmin);
        // Names are trimmed and matched regardless of case, and only the right password signs in.
        Assert.Equal("Bob", users.SignIn(" bob ", "secret2")?.Name);
        Assert.Null(users.SignIn("Bob", "secret1"));
        Assert.Throws<UserException>(() => users.Add("ANN", "secret3", false, UserRights.None));

        users.Change("Bob", false, UserRights.Print, disabled: true);
        Assert.Null(users.SignIn("Bob", "secret2"));
        // Taking admin from the only admin, or removing the only admin, is refused.
        Assert.Throws<UserException>(() => users.Change("Ann", false, UserRights.Print, false));
        Assert.Throws<UserException>(() => users.Remove("Ann"));

        users.Remove("Bob");
        Assert.Equal(["Ann"], users.All().Select(u => u.Name));
        Assert.True(users.All()[0].IsAdmin);
    }

    [Fact]
    public void Serial_counters_reserve_a_run()
    {
        var doc = new LabelDocument();
        doc.Fields.Add(new DataField
        {
            Name = "No", Source = FieldSource.Serial, Serial = new SerialSettings { Start = 100, Step = 5, RepeatEach = 3 },
        });
        doc.Fields.Add(new DataField { Name = "Sku" });
        var counters = new SerialCounters(In("serials.json"));

        // With step 5 and each number repeated 3 times, 10 labels use 100, 105, 110 and 115, so
        // the next reservation starts at 120 and the one after at 125. The returned keys ignore
        // case.
        Assert.Equal(100, counters.Reserve(doc, 10)["No"]);
        Assert.Equal(120, counters.Reserve(doc, 1)["no"]);
        // A new store on the same file sees the reserved run. Only the serial field is returned.
        Assert.Equal(125, new SerialCounters(In("serials.json")).NextAll(doc).Single().Value);
    }

    [Fact]
    public void Print_log_reads_newest_first_and_exports_csv()
    {
        var log = new PrintLog(In("log.jsonl"));
        log.Add(new(DateTime.UtcNow.AddDays(-1), "Ann", "Crate", "c.lwl", "P1", "ZPL", 2, "", "1-2", "Printed"));
        log.Add(new(DateTime.UtcNow, "Bob", "Box, big", "b.lwl", "P1", "ZPL", 1, "=SUM(A1)", "", "Say \"hi\""));
        // A broken last line must be skipped when the log is read.
        File.AppendAllText(In("log.jsonl"), "{torn\n");

        var entries = log.Read();
        Assert.Equal(["Bob", "Ann"], entries.Select(e => e.User));
        var rows = PrintLog.ToCsv(entries).Split("\r\n");
        // The header, two rows and the empty piece after the final CRLF make 4.
        Assert.Equal(4, rows.Length);
        Assert.StartsWith("Time,User,", rows[0]);
        // A value with a comma is quoted, quotes are doubled, and a leading = gets an apostrophe
        // in front.
        Assert.EndsWith(",Bob,\"Box, big\",b.lwl,P1,ZPL,1,'=SUM(A1),,\"Say \"\"hi\"\"\"", rows[1]);
    }

    [Theory]
    [InlineData(10.5, null, 20, false)]
    [InlineData(10.5, 25.0, 5, false)]
    [InlineData(30.0, null, 0, true)]
    [InlineData(45.0, null, 0, true)]
    public void Test_build_counts_days_left_and_expires(double daysSinceBuild, double? lastSeenDays, int daysLeft, bool expired)
    {
        var built = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The build runs 30 days. After 10.5 days, 19.5 remain, shown as 20. When the fourth
        // argument is later than the third, the later time counts, so 25 leaves 5. At or past the
        // end, the days left stay at 0 and the build is expired. Without a build time there is no
        // status.
        var status = TestBuild.Check(built, 30, built.AddDays(daysSinceBuild), built.AddDays(lastSeenDays ?? 0));

        Assert.Equal((built.AddDays(30), daysLeft, expired), (status!.ExpiresUtc, status.DaysLeft, status.Expired));
        Assert.Null(TestBuild.Check(null, 30, built, null));
    }
}
