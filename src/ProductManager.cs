/*
 * Reads device records from the first sheet of an Excel workbook with NPOI. Each property of
 * ProductParams names its column through PropertyPosition, and ReadRow fills all of them by
 * reflection as trimmed display text. LoadExcel groups one or two rows per record and stops at the
 * first record whose first row has no device name.
 */
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DataCenterPlug
{
    /// <summary>
    /// 产品Excel导入（.xls/.xlsx）
    /// </summary>
    public static class ProductManager
    {
        /// <summary>
        /// 属性在Excel中的列；物料的名称和编号两列共用所属物料分组名称 MainName
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class PropertyPosition : Attribute
        {
            /// <summary>
            /// Zero-based column index passed to IRow.GetCell.
            /// </summary>
            public int Index;
            public string MainName;

            public PropertyPosition(int index, string mainName = null)
            {
                Index = index;
                MainName = mainName;
            }
        }

        /// <summary>
        /// Excel中的一行
        /// </summary>
        public class ProductParams
        {
            [PropertyPosition(0)] public string DeviceName { get; set; }
            [PropertyPosition(1)] public string CarSeries { get; set; }
            [PropertyPosition(2)] public string CarSeriesName { get; set; }
            [PropertyPosition(3)] public string CarModel { get; set; }
            [PropertyPosition(4)] public string CarModelName { get; set; }
            [PropertyPosition(5)] public string SoftNum { get; set; }
            [PropertyPosition(6)] public string Display { get; set; }
            [PropertyPosition(7)] public string Voice { get; set; }
            [PropertyPosition(8)] public string Product { get; set; }
            [PropertyPosition(9)] public string Drawing { get; set; }
            [PropertyPosition(10)] public string Remarks { get; set; }
            [PropertyPosition(11, "主机")] public string Host_name { get; set; }
            [PropertyPosition(12, "主机")] public string Host_num { get; set; }
            [PropertyPosition(13, "探头")] public string Probe_name { get; set; }
            [PropertyPosition(14, "探头")] public string Probe_num { get; set; }
            [PropertyPosition(15, "线束")] public string Harness_name { get; set; }
            [PropertyPosition(16, "线束")] public string Harness_num { get; set; }
        }

        /// <summary>
        /// 读取第一个工作表：首行为表头，之后每行（双行模式每两行）为一条记录，设备名称为空时结束
        /// </summary>
        /// <returns>无法读取时返回null</returns>
        public static List<List<ProductParams>> LoadExcel(string fileName, bool isDoubleLine)
        {
            try
            {
                ISheet sheet;
                using (FileStream stream = File.OpenRead(fileName))
                {
                    sheet = WorkbookFactory.Create(stream).GetSheetAt(0);
                }
                DataFormatter formatter = new DataFormatter();
                int lines = isDoubleLine ? 2 : 1;
                List<List<ProductParams>> datas = new List<List<ProductParams>>();
                // Row 0 is the header. In double-line mode records take rows 1-2, 3-4 and so on;
                // otherwise each record is one row.
                for (int r = 1; ; r += lines)
                {
                    List<ProductParams> record = new List<ProductParams>();
                    for (int i = 0; i < lines; i++)
                    {
                        // GetRow returns null for a missing row, which reads as all-empty, so the
                        // end of the sheet also ends the loop.
                        record.Add(ReadRow(sheet.GetRow(r + i), formatter));
                    }
                    // Only the first row of a record is checked, so an empty device name on the
                    // second row of a pair does not stop reading.
                    if (string.IsNullOrWhiteSpace(record[0].DeviceName))
                    {
                        break;
                    }
                    datas.Add(record);
                }
                return datas;
            }
            catch (Exception)
            {
                // Any failure, such as a missing file, an unsupported format or a property without
                // PropertyPosition, gives null instead of a partial list.
                return null;
            }
        }

        static ProductParams ReadRow(IRow row, DataFormatter formatter)
        {
            ProductParams param = new ProductParams();
            foreach (PropertyInfo property in typeof(ProductParams).GetProperties())
            {
                // Every ProductParams property must carry PropertyPosition, otherwise indexing [0]
                // throws.
                PropertyPosition pos = (PropertyPosition)property.GetCustomAttributes(typeof(PropertyPosition), false)[0];
                // FormatCellValue renders the cell as it is displayed, so numbers keep their shown
                // format. A null cell gives an empty string before Trim.
                property.SetValue(param, formatter.FormatCellValue(row == null ? null : row.GetCell(pos.Index)).Trim());
            }
            return param;
        }
    }
}
