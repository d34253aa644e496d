using System;
using System.Collections.Generic;

namespace TZONE.AVL11.Protocols
{
    /// <summary>
    /// A tag read by the 0x0406 gateway.
    /// </summary>
    public class TAG
    {
        public string SN { get; set; }

        /// <summary>
        /// Degrees C.
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// Percent.
        /// </summary>
        public int Humidity { get; set; }

        /// <summary>
        /// Splits the hex of Tag06 records (11 bytes each: ID 4, status 1, battery 2, temperature 2, humidity 1, RSSI 1).
        /// </summary>
        public List<TAG> ConvertTag06(string tagIDList)
        {
            var list = new List<TAG>();
            for (int i = 0; i < tagIDList.Length; i += 22)
            {
                // Temperature: bit 14 set means below zero, bits 13..0 are tenths of a degree.
                int raw = Convert.ToInt32(tagIDList.Substring(i + 14, 4), 16);
                double temperature = (raw & 0x3FFF) / 10.0;
                list.Add(new TAG
                {
                    SN = tagIDList.Substring(i, 8),
                    Temperature = (raw & 0x4000) != 0 ? -temperature : temperature,
                    Humidity = Convert.ToInt32(tagIDList.Substring(i + 18, 2), 16)
                });
            }
            return list;
        }
    }
}
