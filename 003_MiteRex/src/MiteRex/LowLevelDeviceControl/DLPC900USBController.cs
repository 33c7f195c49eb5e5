/*
 * Builds byte packets that start with a five-byte header: report ID, flag byte, sequence byte and
 * a two-byte big-endian length, followed by the payload. GenerateMultipleUSBTransfers splits
 * payloads longer than 64 bytes. The first packet carries the header and the first 64 bytes; each
 * follow-on packet carries only the report ID and the next chunk. GetStatus is the only method
 * that sends anything, writing one packet to the given port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiteRex.LowLevelDeviceControl
{
    internal class DLPC900USBController
    {
        /// <summary>
        /// Returns the length as two bytes, most significant first; for example, 300 (0x012C) gives
        /// {0x01, 0x2C}. The ushort cast keeps only the low 16 bits, so 65536 becomes {0x00, 0x00}.
        /// </summary>
        public static byte[] GetLengthBytes(int length)
        {

            byte[] bLength = BitConverter.GetBytes((ushort)length);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bLength);

            return bLength;
        }
        /// <summary>
        /// Function to Get current status
        /// </summary>
        public void GetStatus(SerialPortSpecial serialPortSpecial)
        {
            // Produces report 0, flag 0xC0, sequence 0x11, length {0x00, 0x02} and payload {0x00,
            // 0x11}: seven bytes in all.
            byte[] usbTransaction = GenerateUSBTransaction(0, 0xC0, 0x11, new byte[] { 0x00, 0x11 });
            serialPortSpecial.WriteWithEvent(usbTransaction, 0, usbTransaction.Count());
        }
        /// <summary>
        /// The length in the first header is the whole payload length, not the size of the first
        /// chunk. For 150 bytes, ceil(150/64) = 3 packets: a header with length 150 and bytes 0-63,
        /// then bytes 64-127, then bytes 128-149 (22 bytes). An empty payload still yields one
        /// header packet with length 0.
        /// </summary>
        public static List<byte[]> GenerateMultipleUSBTransfers(byte ReportID, byte FlagByte, byte SequenceByte, byte[] payload)
        {
            List<byte[]> usb_transfers = new List<byte[]>();
            int payload_length = payload.Length;
            int remaining_data_transfers = (int)Math.Ceiling((double)payload_length / 64);
            usb_transfers.Add(GenerateUSBTransaction(ReportID, FlagByte, SequenceByte, (ushort)payload_length, payload.Take(64).ToArray()));
            for (int i = 1; i < remaining_data_transfers; i++)
            {

                int payloadStart = (i * 64);
                // Caps the last chunk at the end of the payload.
                int payloadEnd = Math.Min(payloadStart + 64, payload_length);
                byte[] tmpPayload = payload.Skip(payloadStart).Take(payloadEnd - payloadStart).ToArray();
                usb_transfers.Add(GeneratePayload(ReportID, tmpPayload));
            }
            return usb_transfers;
        }
        public static byte[] GeneratePayload(byte ReportID, byte[] payload)
        {
            List<byte> lstBytes = new List<byte>();
            lstBytes.Add(ReportID);
            if (payload != null)
                lstBytes.AddRange(payload);
            return lstBytes.ToArray();
        }

        /// <summary>
        /// Generate the USB Transaction to be sent out 
        /// </summary>
        public static byte[] GenerateUSBTransaction(byte ReportID,byte flagByte, byte sequenceByte, byte[] payload)
        {
            List<byte> lstBytes = new List<byte>();
            lstBytes.Add(ReportID);//0th Index--0x00
            lstBytes.Add(flagByte);//1st Index--0xC0
            lstBytes.Add(sequenceByte);//2nd Index--0x00
            lstBytes.AddRange(GetLengthBytes(payload.Count()));//3rd&4th Index--Length
            if (payload != null)
                lstBytes.AddRange(payload);//5th Index Onwards Payload--0x02 0xAA 0x88
            return lstBytes.ToArray();
        }

        /// <summary>
        /// Unlike the four-argument overload, the length field comes from the caller, so it can
        /// differ from the number of bytes attached here.
        /// </summary>
        public static byte[] GenerateUSBTransaction(byte ReportID, byte flagByte, byte sequenceByte, int length, byte[] payload)
        {
            List<byte> lstBytes = new List<byte>();
            lstBytes.Add(ReportID);//0th Index--0x00
            lstBytes.Add(flagByte);//1st Index--0xC0
            lstBytes.Add(sequenceByte);//2nd Index--0x00
            lstBytes.AddRange(GetLengthBytes(length));//3rd&4th Index--Length
            if (payload != null)
                lstBytes.AddRange(payload);//5th Index Onwards Payload--0x02 0xAA 0x88
            return lstBytes.ToArray();
        }
    }
}
