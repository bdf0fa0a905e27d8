using System;
using System.IO.Ports;

namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// Implements serial port connection.
    /// </summary>
    public class SerialPortChannel : Rebex.TerminalEmulation.IShellChannelFactory
    {
        private SerialPort m_port;
        private ILogWriter m_logWriter;
        /// <summary>
        /// -1 matches the infinite value SerialPort uses for its ReadTimeout and WriteTimeout.
        /// </summary>
        private int m_timeout = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortChannel"/> class using the given serial port.
        /// </summary>
        public SerialPortChannel(SerialPort port)
        {
            m_port = port;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortChannel"/> class by using the specified port name.
        /// </summary>
        /// <param name="portName">The port name.</param>
        public SerialPortChannel(string portName)
            : this(new SerialPort(portName))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortChannel"/> class by using the specified port name and baud rate.
        /// </summary>
        /// <param name="portName">The port to use (for example, "COM1").</param>
        /// <param name="baudRate">The baud rate.</param>
        public SerialPortChannel(string portName, int baudRate)
            : this(new SerialPort(portName, baudRate))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortChannel"/> class by using the specified port name, baud rate, parity bit, data bits, and stop bit.
        /// </summary>
        /// <param name="portName">The port to use (for example, "COM1").</param>
        /// <param name="baudRate">The baud rate.</param>
        /// <param name="parity">One of the <see cref="T:System.IO.Ports.Parity"/> values.</param>
        /// <param name="dataBits">The data bits value.</param>
        /// <param name="stopBits">One of the <see cref="T:System.IO.Ports.StopBits"/> values.</param>
        public SerialPortChannel(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : this(new SerialPort(portName, baudRate, parity, dataBits, stopBits))
        {
        }

        /// <summary>
        /// Port object.
        /// </summary>
        public SerialPort Port { get { return m_port; } }

        /// <summary>
        /// Gets or sets the log writer used to log what happened on connection.
        /// </summary>
        public ILogWriter LogWriter
        {
            get { return m_logWriter; }
            set { m_logWriter = value; }
        }

        /// <summary>
        /// Gets or sets the read and write timeout of the port in milliseconds.
        /// Values below 1 mean an infinite timeout (-1); positive values below 1000 are raised to 1000.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Specified value was out of range.</exception>
        public int Timeout
        {
            get { return m_timeout; }
            set
            {
                if (value < -1)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");
                }
                // 0 and -1 both become infinite; positive values are raised to at least 1000, so
                // 250 is stored as 1000 and 5000 stays 5000.
                if (value < 1)
                {
                    m_timeout = -1;
                }
                else
                {
                    if (value < 1000)
                        m_timeout = 1000;
                    else
                        m_timeout = value;
                }
                // Applied to the port at once, so it also affects reads and writes already in use
                // on that port.
                m_port.ReadTimeout = m_timeout;
                m_port.WriteTimeout = m_timeout;
            }
        }

        /// <summary>
        /// Defines an implicit conversion from the serial port object to the serial port channel.
        /// </summary>
        public static implicit operator SerialPortChannel(SerialPort port)
        {
            return new SerialPortChannel(port);
        }

        /// <summary>
        /// Opens and returns a terminal emulation for this connection. Uses 80x24 terminal window.
        /// </summary>
        /// <returns>Terminal emulation object.</returns>
        public Scripting StartScripting()
        {
            return StartScripting(null, 80, 24);
        }

        /// <summary>
        /// Opens and returns a terminal emulation for this connection. If no width or height is provided
        /// in the <see cref="Rebex.TerminalEmulation.TerminalOptions"/> object, 80x24 terminal window is used.
        /// </summary>
        /// <param name="options">The terminal options containing the terminal settings.</param>
        /// <returns>Terminal emulation object.</returns>
        public Scripting StartScripting(TerminalOptions options)
        {
            // Each missing dimension falls back on its own; Columns 132 with no Rows gives 132x24.
            int columns = options != null ? options.Columns.GetValueOrDefault(80) : 80;
            int rows = options != null ? options.Rows.GetValueOrDefault(24) : 24;

            return StartScripting(options, columns, rows);
        }

        /// <summary>
        /// Opens and returns a terminal emulation for this connection using the terminal size specified.
        /// </summary>
        /// <param name="options">The terminal options, containing the terminal settings.</param>
        /// <param name="columns">The number of columns in terminal window.</param>
        /// <param name="rows">The number of rows in terminal window.</param>
        /// <returns>Terminal emulation object.</returns>
        public Scripting StartScripting(TerminalOptions options, int columns, int rows)
        {
            if (options == null)
            {
                // This path never copies, because there is no caller object left to protect.
                options = new TerminalOptions();
            }
            else
            {
                // use options clone, we don't want to change the user's TerminalOptions object
                options = options.Clone();
            }
            // The size from the arguments overrides any size stored in the options.
            options.Columns = columns;
            options.Rows = rows;

            // The terminal's own width and height come from the arguments; the options only carry
            // settings.
            ITerminal terminal = StartVirtualTerminalInternal(options, columns, rows);
            return terminal.Scripting;
        }

        /// <summary>
        /// Opens and returns a virtual terminal emulation for this connection. Uses 80x24 terminal window.
        /// </summary>
        /// <returns>Virtual terminal emulation object.</returns>
        public VirtualTerminal StartVirtualTerminal()
        {
            return StartVirtualTerminal(null, 80, 24);
        }

        /// <summary>
        /// Opens and returns a virtual terminal emulation for this connection. If no width or height is provided
        /// in the <see cref="T:Rebex.TerminalEmulation.TerminalOptions"/> object, 80x24 terminal window is used.
        /// </summary>
        /// <param name="options">The terminal options containing the terminal settings.</param>
        /// <returns>Virtual terminal emulation object.</returns>
        public VirtualTerminal StartVirtualTerminal(TerminalOptions options)
        {
            int columns = options != null ? options.Columns.GetValueOrDefault(80) : 80;
            int rows = options != null ? options.Rows.GetValueOrDefault(24) : 24;

            return StartVirtualTerminal(options, columns, rows);
        }

        /// <summary>
        /// Opens and returns a virtual terminal emulation for this connection using the terminal size specified.
        /// </summary>
        /// <param name="options">The terminal options, containing the terminal settings.</param>
        /// <param name="columns">The number of columns in terminal window.</param>
        /// <param name="rows">The number of rows in terminal window.</param>
        /// <returns>Virtual terminal emulation object.</returns>
        public VirtualTerminal StartVirtualTerminal(TerminalOptions options, int columns, int rows)
        {
            return StartVirtualTerminalInternal(options, columns, rows);
        }

        private VirtualTerminal StartVirtualTerminalInternal(TerminalOptions options, int columns, int rows)
        {
            VirtualTerminal term = new VirtualTerminal(columns, rows);
            if (options != null)
            {
                term.Options = options;
            }

            // The terminal is disposed only when Bind throws, and is handed to the caller on
            // success.
            bool success = false;
            try
            {
                // Bind calls back into CreateShellChannel, which opens the port if it is closed,
                // so opening failures surface here.
                term.Bind(this);
                success = true;
                return term;
            }
            finally
            {
                if (!success)
                {
                    term.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ShellChannel"/> class.
        /// </summary>
        /// <param name="options">Shell channel options.</param>
        /// <param name="columns">The number of columns in the terminal window.</param>
        /// <param name="rows">The number of rows in the terminal window.</param>
        /// <returns>New instance of the <see cref="ShellChannel"/> class.</returns>
        ShellChannel IShellChannelFactory.CreateShellChannel(TerminalOptions options, int columns, int rows)
        {
            // The options argument is not passed on; the channel always uses Shell and Terminal.
            return new SerialPortShellChannel(this, columns, rows);
        }
    }

    internal class SerialPortShellChannel : ShellChannel
    {
        public const int DefaultScriptingWidth = 80;
        public const int DefaultScriptingHeight = 24;
        /// <summary>
        /// Shared by all channels and bumped with Interlocked, so ids stay distinct across threads
        /// and identify each channel in the log.
        /// </summary>
        private static int s_instanceCounter;

        private int m_id;
        private readonly SerialPortChannel m_owner;
        private readonly ShellChannelOptions m_options;
        private int m_terminalWidth;
        private int m_terminalHeight;
        private SerialPort m_port;

        internal SerialPortShellChannel(SerialPortChannel owner) : this(owner, ShellChannelOptions.Shell | ShellChannelOptions.Terminal, -1, -1)
        {
        }

        internal SerialPortShellChannel(SerialPortChannel owner, int width, int height) : this(owner, ShellChannelOptions.Shell | ShellChannelOptions.Terminal, width, height)
        {
        }

        private SerialPortShellChannel(SerialPortChannel owner, ShellChannelOptions options, int width, int height)
        {
            m_id = System.Threading.Interlocked.Increment(ref s_instanceCounter);
            m_owner = owner;
            m_options = options;
            // A negative size means the caller gave none and falls back to 80x24; zero is kept as
            // is.
            m_terminalWidth = width < 0 ? DefaultScriptingWidth : width;
            m_terminalHeight = height < 0 ? DefaultScriptingHeight : height;

            m_port = owner.Port;
            // Several channels can share one port, so it is opened only when it is not open yet.
            if (!m_port.IsOpen)
            {
                m_port.Open();
            }
        }

        public override ShellChannelOptions Options
        {
            get
            {
                return m_options;
            }
        }

        public override int Available
        {
            get
            {
                if (!m_port.IsOpen)
                {
                    // -1 means closed, as opposed to 0, which means open with nothing buffered.
                    return -1;
                }
                return m_port.BytesToRead;
            }
        }

        public override bool Connected
        {
            get
            {
                return m_port.IsOpen;
            }
        }

        public override int TerminalWidth
        {
            get
            {
                return m_terminalWidth;
            }
        }

        public override int TerminalHeight
        {
            get
            {
                return m_terminalHeight;
            }
        }

        public override ShellChannelState GetConnectionState()
        {
            if (m_port.IsOpen)
            {
                return ShellChannelState.Connected;
            }
            else
            {
                return ShellChannelState.NotConnected;
            }
        }

        public override PollResult Poll(int microSeconds)
        {
            int waitCounter = Environment.TickCount;
            // Integer division truncates, so anything under 1000 microseconds gives 0 and checks
            // the port only once; 2500 gives 2.
            int milliSeconds = microSeconds / 1000; // convert to milli

            while (true)
            {
                if (!m_port.IsOpen)
                {
                    return PollResult.Closed;
                }
                else
                {
                    int available = m_port.BytesToRead;
                    if (available > 0)
                    {
                        return PollResult.DataAvailable;
                    }
                }
                // The subtraction stays correct when TickCount wraps around past Int32.MaxValue.
                if (Environment.TickCount - waitCounter >= milliSeconds)
                {
                    break;
                }

                // A 1 ms sleep keeps the loop from spinning one core while it waits.
                System.Threading.Thread.Sleep(1);
            }

            return PollResult.NoData;
        }

        public override int Send(byte[] buffer, int offset, int count)
        {
            // value check
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            // Once both values are known to be non-negative, this rejects ranges past the buffer's
            // end; for a length of 10, offset 8 with count 3 throws.
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
            }

            // send all data
            if (count == 0)
            {
                return 0;
            }

            bool lockWasTaken = false;
            SerialPort port = m_port;
            // Locks on the port object so sends and receives on channels sharing the port never
            // interleave.
            System.Threading.Monitor.Enter(port, ref lockWasTaken);

            try
            {
                // Blocks for up to the owner's WriteTimeout, and all count bytes are written or an
                // exception is thrown.
                m_port.Write(buffer, offset, count);
            }
            finally
            {
                if (lockWasTaken)
                {
                    System.Threading.Monitor.Exit(port);
                }
            }

            // Only runs after a successful write, so a failed write is never logged as sent.
            LogTransfer(LogLevel.Debug, "Sent {0} byte(s) of data.", count);
            LogData(LogLevel.Verbose, "Sent data: ", buffer, offset, count);

            return count;
        }

        public override int Receive(byte[] buffer, int offset, int count)
        {
            // value check
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
            }

            if (count == 0)
            {
                return 0;
            }

            int length;

            bool lockWasTaken = false;
            SerialPort port = m_port;
            System.Threading.Monitor.Enter(port, ref lockWasTaken);

            try
            {
                // May return fewer bytes than count, and blocks only until at least one byte
                // arrives or ReadTimeout passes.
                length = m_port.Read(buffer, offset, count);
            }
            finally
            {
                if (lockWasTaken)
                {
                    System.Threading.Monitor.Exit(port);
                }
            }

            LogTransfer(LogLevel.Debug, "Received {0} byte(s) of data.", length);
            LogData(LogLevel.Verbose, "Received data: ", buffer, offset, length);

            // The actual byte count read, which may be less than what was asked for.
            return length;
        }

        public override void SetTerminalSize(int width, int height)
        {
            // Only records the size for the emulator; the serial line has nothing to pass it on
            // to.
            m_terminalWidth = width;
            m_terminalHeight = height;
        }

        public override void Close()
        {
            // Closes the port shared with the owner and with any other channel on it.
            m_port.Close();
        }

        internal void LogData(LogLevel level, string fmt, byte[] data, int offset, int count)
        {
            ILogWriter log = m_owner.LogWriter;
            // Log levels rise with importance, so a writer whose level is Debug skips Verbose data
            // dumps.
            if (log != null && log.Level <= level)
            {
                log.Write(level, typeof(SerialPort), m_id, "Info", fmt, data, offset, count);
            }
        }

        internal void LogTransfer(LogLevel level, string fmt, params object[] args)
        {
            ILogWriter log = m_owner.LogWriter;
            if (log != null && log.Level <= level)
            {
                string message;
                // Without arguments the text is used as it is, so braces in it are not parsed as
                // format items.
                if (args != null && args.Length > 0)
                {
                    message = string.Format(fmt, args);
                }
                else
                {
                    message = fmt;
                }
                log.Write(level, typeof(SerialPort), m_id, "Info", message);
            }
        }
    }
}
