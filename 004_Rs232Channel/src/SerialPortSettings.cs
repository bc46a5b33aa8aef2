/*
 * Plain holder of serial line parameters for SerialPortChannel.Initialize; defaults give COM1 at
 * 9600 baud, 8 data bits, no parity, one stop bit, no handshake.
 */
using System.IO.Ports;

namespace Rs232Channel;

public class SerialPortSettings
{
    public string PortName { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;
    public bool RtsEnable { get; set; } = false;
    public bool DtrEnable { get; set; } = false;
}
