/*
 * Keeps per-site yield counters and per-site software and hardware bin tallies in memory, and
 * after every collect call rewrites them as indented JSON plus a CSV beside it. Initialize (or
 * ClearData) must run first, since the collect methods read the lists it creates. CollectTested
 * updates one site's counters, while CollectSoftwareBin and CollectHardwareBin share CollectBin,
 * which bumps or adds a row and then recomputes every percentage in that list. When the file
 * exists, LoadFromJson replaces the three lists with those read from a file in the shape
 * SaveToJson writes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 产量统计服务
    /// </summary>
    public class CsvStatisticsService
    {
        /// <summary>
        /// Each site has exactly one entry after Initialize and after ClearData.
        /// </summary>
        public List<DeviceStatistic> DeviceStatistics { get; set; }       // 设备统计
        public List<BinInformation> SoftwareBinInformation { get; set; }   // 软BIN核信息
        public List<BinInformation> HardwareBinInformation { get; set; }  // 硬BIN核信息

        private string _filePath = "CsvStatisticsServiceData.json";

        public void Initialize()
        {
            // Enum.GetValues yields every Site member in declaration order, giving one zeroed row
            // per site.
            DeviceStatistics = Enum.GetValues(typeof(Site)).Cast<Site>().Select(site => new DeviceStatistic
            {
                SiteName = site,
                TotalTested = 0,
                TotalPassed = 0,
                TotalFailed = 0,
                Yieid = 0
            }).ToList();
            SoftwareBinInformation = new List<BinInformation>();
            HardwareBinInformation = new List<BinInformation>();
        }

        /// <summary>
        /// tested and passed are added to the running totals, not set; failed and yield are then
        /// derived from the totals. Example: totals of 3 tested and 2 passed, then a call with 1
        /// and 1, give 4 and 3, so TotalFailed is 1 and Yieid is 75.
        /// </summary>
        public void CollectTested(Site siteName,int tested = 1,int passed = 1) 
        {
            var device = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if (device != null)
            {
                device.TotalTested += tested;
                device.TotalPassed += passed;
                device.TotalFailed = device.TotalTested - device.TotalPassed;
                device.Yieid = (float)device.TotalPassed / device.TotalTested * 100;
            }
            // Save runs even when no row matches siteName, so the files are rewritten on every
            // call.
            Save();
        }

        public void CollectSoftwareBin(Site siteName, string binNo = "Bin[1]", string binType = "P PASS", string binDescription = "描述信息", int count = 1) 
        {
            CollectBin(SoftwareBinInformation, siteName, binNo, binType, binDescription, count);
        }

        public void CollectHardwareBin(Site siteName, string binNo = "Bin[1]", string binType = "P PASS", string binDescription = "描述信息", int count = 1) 
        {
            CollectBin(HardwareBinInformation, siteName, binNo, binType, binDescription, count);
        }

        private void CollectBin(List<BinInformation> binInformation, Site siteName, string binNo, string binType, string binDescription, int count)
        {
            // Rows are keyed by site, bin number and bin type; the description is not part of the
            // key, so a later call with a different description keeps the first one. Hardware bins
            // are stored in the SoftwareBinNo property too.
            var binInfo = binInformation.FirstOrDefault(b => b.SiteName == siteName && b.SoftwareBinNo == binNo && b.BinType == binType);
            if (binInfo != null)
            {
                binInfo.BinCount += count;
                // Percentages are shares of all bins of the same kind across every site, so every
                // row must be recalculated whenever any count changes, not just this one.
                UpdateBinningPercentage(binInformation);
            }
            else
            {
                binInformation.Add(new BinInformation
                {
                    SiteName = siteName,
                    SoftwareBinNo = binNo,
                    BinType = binType,
                    BinDescription = binDescription,
                    BinCount = count,
                    BinningPercentage = 0
                });
                // Example: one existing row with count 3 plus this new row with count 1 gives
                // percentages 75 and 25.
                UpdateBinningPercentage(binInformation);
            }
            Save();
        }

        /// <summary>
        /// A missing file or a null result leaves the current lists untouched; otherwise all three
        /// are replaced wholesale by the deserialized ones.
        /// </summary>
        public void LoadFromJson(string filePath)
        {
            if (File.Exists(filePath))
            {
                var data = JsonConvert.DeserializeObject<CsvStatisticsService>(File.ReadAllText(filePath));
                if (data != null)
                {
                    DeviceStatistics = data.DeviceStatistics;
                    SoftwareBinInformation = data.SoftwareBinInformation;
                    HardwareBinInformation = data.HardwareBinInformation;
                }
            }
        }

        private void SaveToJson(string filePath)
        {
            File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        // 每次统计后保存JSON，并在同目录输出同名CSV
        private void Save()
        {
            SaveToJson(_filePath);
            // Path.ChangeExtension swaps only the extension, so the CSV is
            // CsvStatisticsServiceData.csv in the same folder as the JSON.
            OutCsvFile(Path.ChangeExtension(_filePath, ".csv"));
        }

        /// <summary>
        /// Zeroes every site and empties the bin lists, as Initialize does, so the next tested
        /// unit counts from zero.
        /// </summary>
        public void ClearData()
        {
            Initialize();
        }


        /// <summary>
        /// A total of zero, from an empty list or only zero counts, sets every row to 0 instead of
        /// dividing. Example: counts 2, 2 and 4 give 25, 25 and 50.
        /// </summary>
        private void UpdateBinningPercentage(List<BinInformation> binInformation)
        {
            int totalBins = binInformation.Sum(b => b.BinCount);
            foreach (var bin in binInformation)
            {
                bin.BinningPercentage = totalBins > 0 ? (float)bin.BinCount / totalBins * 100 : 0;
            }
        }

        // 结果输出CSV文件
        private void OutCsvFile(string filePath)
        {
            // The CSV holds three blocks, each opened by its own header row: site totals, then
            // software bins, then hardware bins.
            var lines = new List<string> { "Site,TotalTested,TotalPassed,TotalFailed,Yield" };
            // FormattableString.Invariant keeps a '.' decimal point in floats whatever the machine
            // culture, so the comma separators stay unambiguous.
            lines.AddRange(DeviceStatistics.Select(d => FormattableString.Invariant(
                $"{d.SiteName},{d.TotalTested},{d.TotalPassed},{d.TotalFailed},{d.Yieid}")));
            lines.Add("Site,SoftwareBinNo,BinType,BinDescription,BinCount,BinningPercentage");
            lines.AddRange(SoftwareBinInformation.Select(BinCsvLine));
            lines.Add("Site,HardwareBinNo,BinType,BinDescription,BinCount,BinningPercentage");
            lines.AddRange(HardwareBinInformation.Select(BinCsvLine));
            // 描述为中文，按UTF-8（带BOM）写出
            File.WriteAllLines(filePath, lines, Encoding.UTF8);
        }

        /// <summary>
        /// Shared by both bin blocks; the hardware block's header names HardwareBinNo, but the
        /// value comes from SoftwareBinNo, where CollectBin stores both kinds.
        /// </summary>
        private static string BinCsvLine(BinInformation b) => FormattableString.Invariant(
            $"{b.SiteName},{b.SoftwareBinNo},{b.BinType},{b.BinDescription},{b.BinCount},{b.BinningPercentage}");
    }

    public class DeviceStatistic
    {
        public Site SiteName { get; set; }                      // 站位名称
        public int TotalTested { get; set; }                    // 总测试信息  
        public int TotalPassed { get; set; }                    // 通过数量
        public int TotalFailed { get; set; }                    // 失败数量
        public float Yieid { get; set; }                        // 良率
    }


    public class BinInformation
    {
        public Site SiteName { get; set; }                      // 站位名称
        public string SoftwareBinNo { get; set; }               // 对应软BIN核
        public string BinType { get; set; }                     // Bin类型
        public string BinDescription { get; set; }              // BIN核描述
        public int BinCount { get; set; }                       // BIN核数量
        public float BinningPercentage  { get; set; }           // 落Bin百分比
    }
}
