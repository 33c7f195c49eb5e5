/*
 * Opens an even-parity serial port in the constructor and attaches a data handler to it.
 * PerformReadOperation asks the controller object for status over that port, but only while it is
 * open. Any bytes that arrive are drained and printed to the console as hex.
 */
using MiteRex.LowLevelDeviceControl;
using System.IO.Ports;

namespace MiteRex.HighLevelDeviceControl
{
    public class SIM
    {
        private SerialPortSpecial serialPort;

        private DLPC900USBController DLPC900USBController = new DLPC900USBController();

        public SIM(string portName, int baudRate)
        {
            serialPort = new SerialPortSpecial(portName, baudRate, Parity.Even, 8, StopBits.One);
            serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
            serialPort.Open();
        }

        public void PerformReadOperation()
        {
            if (serialPort.IsOpen)
            {
                DLPC900USBController.GetStatus(serialPort);
            }
            else
            {
                System.Console.WriteLine("Serial port is not open. Cannot perform Read operation.");
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads only what is buffered when the event fires; bytes arriving later raise another
            // event. The printout is hyphen-separated, so bytes 0x1A and 0x02 print as "1A-02".
            byte[] responseData = new byte[serialPort.BytesToRead];
            serialPort.Read(responseData, 0, responseData.Length);

            // Process the response data as needed
            ProcessResponseData(responseData);
        }

        private void ProcessResponseData(byte[] responseData)
        {
            System.Console.WriteLine("Received response data: " + System.BitConverter.ToString(responseData));
        }

        public void CloseConnection()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }
    }
}
