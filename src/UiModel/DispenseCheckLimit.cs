using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace UiModel
{
    /// <summary>
    /// 画胶检查规格：one row of limits for one result segment. Shift and width limits are in
    /// millimetres, the standard-deviation limits are compared as they are.
    /// </summary>
    public class DispenseCheckLimit
    {
        public double GLShiftInnerSensorOutlMin { get; set; }
        public double GLShiftInnerSensorOutlMax { get; set; }
        public double GLShiftInnerSensorOutlStdDev { get; set; }
        public double GLWidthMin { get; set; }
        public double GLWidthMax { get; set; }
        public double GLWidthStdDev { get; set; }
    }

    //三个工位的画胶检查规格
    public class DispenseCheckLimitConfig
    {
        public List<DispenseCheckLimit> DispenseCheckList1 { get; set; }
        public List<DispenseCheckLimit> DispenseCheckList2 { get; set; }
        public List<DispenseCheckLimit> DispenseCheckList3 { get; set; }
    }

    public static class DispenseCheckLimitFile
    {
        /// <summary>
        /// Read once from DispenseCheckLimit.xml in the program's folder; empty when the file is missing.
        /// </summary>
        public static DispenseCheckLimitConfig dispensechecklimitConfig = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DispenseCheckLimit.xml"));

        private static DispenseCheckLimitConfig Load(string path)
        {
            if (!File.Exists(path))
                return new DispenseCheckLimitConfig();
            using (FileStream fs = File.OpenRead(path))
            {
                return (DispenseCheckLimitConfig)new XmlSerializer(typeof(DispenseCheckLimitConfig)).Deserialize(fs);
            }
        }
    }
}
