using System;

namespace TZONE.AVL11.Protocols
{
    /// <summary>
    /// A device packet: 'T' 'Z', length, protocol number, hardware type, firmware, IMEI, clock, blocks.
    /// </summary>
    public class Generic
    {
        public string IMEI { get; set; }

        /// <summary>
        /// Hex of the tag records (tag block less its 3-byte head); null unless the hardware is 0x0406.
        /// </summary>
        public string TagIDList { get; set; }

        /// <summary>
        /// Decodes the first packet in data; null when it is not a 'TZ' packet with protocol '$$'.
        /// </summary>
        public Generic Analysis(byte[] data)
        {
            if (data == null || data.Length < 6 || data[0] != 'T' || data[1] != 'Z' || data[4] != '$' || data[5] != '$')
                return null;

            var device = new Generic();
            // IMEI in BCD: 16 hex digits, the first a padding 0.
            device.IMEI = Hex(data, 12, 8).Substring(1);

            if (data[6] == 0x04 && data[7] == 0x06)
            {
                // Skip the cell (LBS) block and the status block, each a 2-byte length and its bytes.
                int index = 26;
                for (int block = 0; block < 2; block++)
                    index += 2 + BlockLength(data, index);

                int tagLength = BlockLength(data, index);
                device.TagIDList = tagLength == 0 ? "" : Hex(data, index + 2 + 3, tagLength - 3);
            }
            return device;
        }

        static int BlockLength(byte[] data, int index)
        {
            return (data[index] << 8) | data[index + 1];
        }

        static string Hex(byte[] data, int index, int length)
        {
            return BitConverter.ToString(data, index, length).Replace("-", "");
        }
    }
}
