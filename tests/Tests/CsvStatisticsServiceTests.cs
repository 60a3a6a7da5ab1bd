/*
 * Tests CsvStatisticsService through the files it writes in the working directory. After the
 * Collect calls, the JSON and CSV must hold the expected per-site counts, yields and bin shares.
 * LoadFromJson must let counting continue from the saved state, and ClearData must start again
 * from zero. Dispose deletes both files after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tests
{
    public class CsvStatisticsServiceTests : IDisposable
    {
        // Where each Collect* saves, relative to the working directory.
        private const string JsonFile = "CsvStatisticsServiceData.json";
        private const string CsvFile = "CsvStatisticsServiceData.csv";

        private readonly CsvStatisticsService _service = new CsvStatisticsService();

        public CsvStatisticsServiceTests() => _service.Initialize();

        public void Dispose()
        {
            File.Delete(JsonFile);
            File.Delete(CsvFile);
        }

        [Fact]
        public void CollectedResultsAreSavedAsJsonAndCsvAndLoadBack()
        {
            // A CollectTested call without counts adds one passed unit. Site1 therefore ends with
            // 2 tested, 1 passed and 1 failed, a yield of 50.
            _service.CollectTested(Site.Site1);
            _service.CollectTested(Site.Site1, 1, 0);
            _service.CollectTested(Site.Site2);
            _service.CollectSoftwareBin(Site.Site1);
            _service.CollectSoftwareBin(Site.Site1, "Bin[5]", "F FAIL", "开路");
            _service.CollectSoftwareBin(Site.Site2, count: 2);
            _service.CollectHardwareBin(Site.Site1, "HBin[2]", "F FAIL", "开路");
            // The software rows share 4 units, so counts 1, 1 and 2 give 25, 25 and 50. The
            // hardware rows also share 4, so 1 and 3 give 25 and 75. The default software row
            // carries Bin[1], P PASS and the default description.
            _service.CollectHardwareBin(Site.Site2, "HBin[1]", "P PASS", "良品", 3);

            var json = JObject.Parse(File.ReadAllText(JsonFile));
            Assert.Equal(50f, json["DeviceStatistics"][0]["Yieid"].Value<float>());
            Assert.Equal(2, json["SoftwareBinInformation"][2]["BinCount"].Value<int>());
            Assert.Equal(75f, json["HardwareBinInformation"][1]["BinningPercentage"].Value<float>());

            Assert.Equal(new[]
            {
                "Site,TotalTested,TotalPassed,TotalFailed,Yield",
                "Site1,2,1,1,50",
                "Site2,1,1,0,100",
                "Site3,0,0,0,0",
                "Site,SoftwareBinNo,BinType,BinDescription,BinCount,BinningPercentage",
                "Site1,Bin[1],P PASS,描述信息,1,25",
                "Site1,Bin[5],F FAIL,开路,1,25",
                "Site2,Bin[1],P PASS,描述信息,2,50",
                "Site,HardwareBinNo,BinType,BinDescription,BinCount,BinningPercentage",
                "Site1,HBin[2],F FAIL,开路,1,25",
                "Site2,HBin[1],P PASS,良品,3,75",
            }, File.ReadAllLines(CsvFile, Encoding.UTF8));

            var restored = new CsvStatisticsService();
            restored.LoadFromJson(JsonFile);
            // The restored service starts from the saved Site1 count of 2 tested, so one more
            // passed unit gives 3, 2 and 1.
            restored.CollectTested(Site.Site1);
            var site1 = restored.DeviceStatistics.First(d => d.SiteName == Site.Site1);
            Assert.Equal((3, 2, 1), (site1.TotalTested, site1.TotalPassed, site1.TotalFailed));
            Assert.Equal(3, restored.SoftwareBinInformation.Count);
        }

        [Fact]
        public void BinRowsAreKeyedBySiteNumberAndTypeAndShareOneTotal()
        {
            _service.CollectSoftwareBin(Site.Site1, count: 3);
            _service.CollectSoftwareBin(Site.Site2);
            // The same site and number with another type makes a new row. The next default call
            // adds to the Site2 Bin[1] P PASS row, giving counts of 3, 2 and 1 out of 6.
            _service.CollectSoftwareBin(Site.Site2, "Bin[1]", "F FAIL");
            _service.CollectSoftwareBin(Site.Site2);

            Assert.Equal(new[] { (3, 50.0), (2, 33.33), (1, 16.67) },
                _service.SoftwareBinInformation.Select(b => (b.BinCount, Math.Round(b.BinningPercentage, 2))));
            Assert.Empty(_service.HardwareBinInformation);
        }

        [Fact]
        public void ClearDataThenCollectCountsFromZero()
        {
            _service.CollectTested(Site.Site1);
            _service.CollectTested(Site.Site1);
            _service.CollectSoftwareBin(Site.Site1);
            _service.ClearData();
            _service.CollectTested(Site.Site1, 1, 0);

            var site1 = _service.DeviceStatistics.First(d => d.SiteName == Site.Site1);
            Assert.Equal((1, 0, 1, 0f), (site1.TotalTested, site1.TotalPassed, site1.TotalFailed, site1.Yieid));
            Assert.Empty(_service.SoftwareBinInformation);
        }
    }
}
