using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 产量统计服务
    /// </summary>
    public class CsvStatisticsService
    {
        /// <summary>
        /// Each site has exactly one entry after Initialize; CollectTested silently ignores a site
        /// with no entry, which is the case after ClearData until Initialize runs again.
        /// </summary>
        List<DeviceStatistic> DeviceStatistics { get; set; }       // 设备统计
        List<BinInformation> SoftwareBinInformation { get; set; }   // 软BIN核信息
        List<BinInformation> HardwareBinInformation { get; set; }  // 硬BIN核信息

        private string _filePath = "CsvStatisticsServiceData.json";

        public void Initialize()
        {
            // One zeroed entry per Site enum value, so adding a value to Site adds a tracked site
            // with no other change.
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
        /// Defaults record one passing unit; pass passed = 0 for a failure. TotalFailed is always
        /// derived, never passed in.
        /// </summary>
        public void CollectTested(Site siteName,int tested = 1,int passed = 1) 
        {
            var device = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if (device != null)
            {
                device.TotalTested += tested;
                device.TotalPassed += passed;
                // Failed is recomputed from the running totals rather than incremented, so it
                // stays consistent with them even if passed exceeds tested (it would then go
                // negative).
                device.TotalFailed = device.TotalTested - device.TotalPassed;
                // Yield as a percentage: 7 passed of 8 tested gives 87.5. Float division avoids
                // integer truncation; TotalTested is at least tested here, so it is zero only if
                // the caller passes zero or negative counts.
                device.Yieid = (float)device.TotalPassed / device.TotalTested * 100;
            }
        }

        public void CollectSoftwareBin(Site siteName) 
        {
            var binNo = "Bin[1]";
            var binType = "P PASS";
            var binDescription = "描述信息";
            var count = 1;
            // A bin row is keyed by site, bin number and type together; the same bin number under
            // another site or type is a separate row.
            var binInfo = SoftwareBinInformation.FirstOrDefault(b => b.SiteName == siteName && b.SoftwareBinNo == binNo && b.BinType == binType);
            if (binInfo != null)
            {
                binInfo.BinCount += count;
                // Percentages are shares of all software bins across every site, so every row must
                // be recalculated whenever any count changes, not just this one.
                UpdateBinningPercentage();
            }
            else
            {
                SoftwareBinInformation.Add(new BinInformation
                {
                    SiteName = siteName,
                    SoftwareBinNo = binNo,
                    BinType = binType,
                    BinDescription = binDescription,
                    BinCount = count,
                    BinningPercentage = 0
                });
                UpdateBinningPercentage();
            }
        }
        public void CollectHardwareBin(Site siteName) 
        {

        }
        public void LoadFromJson(string filePath)
        {
        }

        private void SaveToJson(string filePath)
        {
        }

        /// <summary>
        /// Leaves the lists empty, not reinitialised: sites must be rebuilt with Initialize before
        /// CollectTested has any effect.
        /// </summary>
        public void ClearData()
        {
            DeviceStatistics.Clear();
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
        }


        private void UpdateBinningPercentage()
        {
            int totalBins = SoftwareBinInformation.Sum(b => b.BinCount);
            foreach (var bin in SoftwareBinInformation)
            {
                // Example: counts 3 and 1 give 75 and 25. The zero guard covers an empty total so
                // no division by zero occurs.
                bin.BinningPercentage = totalBins > 0 ? (float)bin.BinCount / totalBins * 100 : 0;
            }
        }

        // 结果输出CSV文件
        private void OutCsvFile(string filePath)
        {
        }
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
