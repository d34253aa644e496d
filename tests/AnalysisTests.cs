/*
 * Tests that decode hand-built packets with Generic.Analysis and then split the tag records with
 * TAG.ConvertTag06. Packet writes each field as hex and turns each digit pair into a byte, so the
 * cell block starts at offset 26 and the tag block at offset 36. One test decodes two tag records;
 * the other checks rejected headers and an empty tag block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TZONE.AVL11.Protocols.Tests
{
    public class AnalysisTests
    {
        // A hardware 0x0406 packet of IMEI 861234567890123, built field by field.
        static byte[] Packet(string protocol, string length, string tagBlock)
        {
            string hex = "545A" + length + protocol + "0406" + "01000000" + "0861234567890123"
                + "1A0C0D0E3000"            // clock 26-12-13 14:48:00
                + "0004" + "01CC0001"       // cell block
                + "0002" + "0000"           // status block
                + tagBlock
                + "0001" + "0000" + "0D0A"; // packet index, CRC, end
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// The tag block length 0x19 = 25 is the 3-byte head plus two 11-byte records. Analysis
        /// drops the head, which leaves 44 hex digits.
        /// </summary>
        [Fact]
        public void DecodesImeiAndTagsOfGatewayPacket()
        {
            // Tag type, count, record length; then ID, status, battery mV, temperature, humidity %, RSSI.
            string tagBlock = "0019" + "06020B"
                + "12345678" + "00" + "0E10" + "0164" + "37" + "C5"
                + "87654321" + "00" + "0DAC" + "4164" + "28" + "B0";

            var device06 = new Generic().Analysis(Packet("2424", "003F", tagBlock));
            List<TAG> taglist = new TAG().ConvertTag06(device06.TagIDList);

            Assert.Equal("861234567890123", device06.IMEI);
            Assert.Equal(new[] { "12345678", "87654321" }, taglist.Select(t => t.SN));
            // Raw 0x0164 = 356 gives 35.6. Raw 0x4164 has bit 14 set, so it gives -35.6.
            Assert.Equal(new[] { 35.6, -35.6 }, taglist.Select(t => t.Temperature));
            Assert.Equal(new[] { 55, 40 }, taglist.Select(t => t.Humidity));
        }

        [Fact]
        public void NotATzPacketGivesNullAndEmptyTagBlockGivesNoTags()
        {
            var generic = new Generic();
            Assert.Null(generic.Analysis(new byte[] { (byte)'H', (byte)'Z', 0x00, 0x26, (byte)'$', (byte)'$' }));
            // Protocol bytes 0x23 0x23 are not '$' '$', so Analysis returns null.
            Assert.Null(generic.Analysis(Packet("2323", "0026", "0000")));

            var device06 = generic.Analysis(Packet("2424", "0026", "0000"));
            Assert.Equal("861234567890123", device06.IMEI);
            // A zero tag block length gives an empty string, not null.
            Assert.Equal("", device06.TagIDList);
        }
    }
}
