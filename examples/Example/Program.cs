/*
 * Drives six simulated units through the library: each unit is timed with PreciseDelay, its counts
 * and times go into ProductStatistics and are uploaded, and its result is recorded per site in
 * CsvStatisticsService and per bin in BinStatisticsService. The services are created and
 * initialized before the loop, and the closing lines print what they collected.
 */
using System;
using System.Diagnostics;
using System.IO;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Tools.CQ.LI.Maths;
using Tools.CQ.LI.Service;

// Example [url] [org] [bucket] [token]: six units through every part of the library.
string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
// With SilentFail false, a rejected write throws out of Upload. The defaults match those of the
// InfluxV2Stub server, so the example can run against it.
var uploader = new InfluxV2UploadService(new InfluxV2Options
{
    Enabled = true, Url = Arg(0, "http://localhost:8086"), Org = Arg(1, "org"), Bucket = Arg(2, "bucket"), Token = Arg(3, "token"),
    SilentFail = false
});
var product = new ProductStatistics();
var csv = new CsvStatisticsService();
csv.Initialize();
var bins = new BinStatisticsService();
// Bin 5 alarms when more than one failure lands there in a row. Units 4 and 5 fail into it, so the
// alarm starts at unit 5, and unit 6 raises no second event.
bins.Initialize(new[]
{
    new BinStatisticsModel { BinNo = 1, IsUse = true, AlarmModel = BinAlarmModel.CountExceeded, AlarmLimit = 100 },
    new BinStatisticsModel { BinNo = 5, IsUse = true, AlarmModel = BinAlarmModel.ConsecutiveExceeded, AlarmLimit = 1 },
});
bins.AlarmTriggered += (s, e) => Console.WriteLine($"Alarm: bin {e.BinNo}, {e.AlarmModel}");

int goCount = 0;
for (int unit = 1; unit <= 6; unit++)
{
    var cycle = Stopwatch.StartNew();
    PreciseDelay.AdaptiveDelay(50);                 // moving the unit
    var testing = Stopwatch.StartNew();
    PreciseDelay.AdaptiveDelay(150);                // testing it
    bool pass = unit < 4;                           // the last three fail in a row
    if (pass) goCount++;
    product.SetData(unit, goCount, testing.ElapsedMilliseconds, cycle.ElapsedMilliseconds);
    uploader.Upload(product);

    // unit % 3 gives 1, 2, 0, 1, 2, 0, so each of the three Site values cast from those numbers
    // gets two units.
    var site = (Site)(unit % 3);
    csv.CollectTested(site, 1, pass ? 1 : 0);
    csv.CollectSoftwareBin(site, pass ? "Bin[1]" : "Bin[5]", pass ? "P PASS" : "F FAIL", pass ? "良品" : "开路");
    csv.CollectHardwareBin(site, pass ? "HBin[1]" : "HBin[2]", pass ? "P PASS" : "F FAIL", pass ? "良品" : "不良");
    bins.AddRecord(pass ? 1 : 5, pass);
}

Console.WriteLine($"Units {product.TotalCount}, good {product.GoCount}, cycle {product.AveragePeriod:F1} ms, UPH {product.UnitsPerHour:F0}");
foreach (var d in csv.DeviceStatistics)
    Console.WriteLine($"{d.SiteName}: tested {d.TotalTested}, failed {d.TotalFailed}, yield {d.Yieid:F1}%");
foreach (var b in bins.GetStatistics())
    Console.WriteLine($"Bin {b.BinNo}: {b.Count} ({b.Percentage:F1}%), alarm {b.IsAlarm}");
Console.WriteLine($"Files written: {Path.GetFullPath(ProductStatistics.dataFilePath)}, "
    + $"{Path.GetFullPath("CsvStatisticsServiceData.json")}, {Path.GetFullPath("CsvStatisticsServiceData.csv")}");
