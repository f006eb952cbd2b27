using System.IO.Ports;

namespace FT710Remote.Cat;

/// <summary>
/// The program's own CAT link to the radio over its USB serial port. One exchange runs at a time,
/// whichever thread asks.
/// </summary>
public sealed class LocalRadio : IDisposable
{
    private readonly object _gate = new();
    private SerialPort? _port;

    public bool IsOpen { get { lock (_gate) { return _port?.IsOpen == true; } } }

    /// <summary>Opens the port, 8 data bits, no parity, one stop bit. Throws when it cannot.</summary>
    public void Open(string portName, int baud)
    {
        var port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
        port.Open();
        lock (_gate)
        {
            _port?.Dispose();
            _port = port;
        }
    }

    /// <summary>
    /// Writes one CAT command for a caller outside the link (source names it). When a reply is
    /// expected, returns the radio's answer up to and including its ';', or throws TimeoutException
    /// when none comes within timeoutMs; a set returns null.
    /// </summary>
    public string? ExecuteExternalCat(string source, string command, bool expectReply, int timeoutMs)
    {
        lock (_gate)
        {
            var port = _port ?? throw new InvalidOperationException("The radio is not connected.");
            // Whatever came in since the last exchange (a late answer, an error) is not this
            // command's answer.
            port.DiscardInBuffer();
            port.Write(command);
            if (!expectReply) return null;

            port.ReadTimeout = timeoutMs;
            try
            {
                return port.ReadTo(";") + ";";
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"{source}: the radio did not answer {command} within {timeoutMs} ms.");
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _port?.Dispose();
            _port = null;
        }
    }
}
