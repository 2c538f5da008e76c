/*
 * Connects a serial GSM modem to the application using text-mode AT commands. Start opens the port
 * and launches a worker thread that repeatedly lists, deletes and dispatches stored messages,
 * while SendSMS lets other threads submit outgoing texts. The worker and senders share one port,
 * one response buffer and one state field, and take turns by moving that field from idle to
 * readingSms or sendingSMS under a lock, then back when done. A failed command sets the state to
 * internalError, after which the worker closes and reopens the port. Incoming messages pass a
 * sender filter and shortcut substitution before ShortMessageReceivedEvent handlers see them.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using SystemLogger;
using System.IO.Ports;
using System.IO;

namespace SMSGateway
{
    public class SMSService
    {
        /// <summary>
        /// Null whenever the port is closed or could not be opened; executeCommand, readData and
        /// SendSMS check it before touching the modem.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Created anew by each Start; Stop waits on it and then drops the reference.
        /// </summary>
        private Thread _workerTask;
        /// <summary>
        /// Shared by the worker thread and SendSMS callers; every assignment happens under
        /// _lockState, though several loops read it without the lock.
        /// </summary>
        private modemState _state;
        /// <summary>
        /// Accumulates decoded modem replies across reads; callers clear it before each command so
        /// an earlier OK or prompt is not taken as the reply to the next one.
        /// </summary>
        private string _recBuffer;
        /// <summary>
        /// Start moment of the current command wait, reset by executeCommand and compared against
        /// its timeout.
        /// </summary>
        private DateTime _timmer;
        /// <summary>
        /// Loop flag for the worker; Stop clears it, and the worker checks it between command steps
        /// and between its sleeps.
        /// </summary>
        private bool _running;

        /// <summary>
        /// idle means the port is free to be claimed, readingSms means the worker is polling,
        /// sendingSMS means a sender owns the port, internalError asks the worker to reopen the
        /// port, and portNotInitialized makes the worker do nothing.
        /// </summary>
        private enum modemState
        {
            portNotInitialized,
            idle,
            sendingSMS,
            internalError,
            readingSms
        }


        /// <summary>
        /// Raised on the worker thread, once per message from an allowed sender, after shortcut
        /// replacement.
        /// </summary>
        public event Action<ShortMessage> ShortMessageReceivedEvent;
        /// <summary>
        /// Enumerated for every message from an allowed sender, so it has to be assigned before
        /// messages arrive.
        /// </summary>
        public SMSShortcutCollection SMSShortcutCollection {get;set;}

        /// <summary>
        /// Guards transitions of _state so the worker and a sender cannot both claim the idle port.
        /// </summary>
        object _lockState = new object();

        private string _portName;
        public string PortName
        {
            get
            {
                return _portName;
            }
            set
            {
                // While the service runs, changing the port restarts it on the new port; if that
                // restart fails, the old name is restored and started again.
                if (_running)
                {
                    string backupStateValue = _portName;

                    Stop();
                    _portName = value;
                    Start();

                    // Start leaves _running false when opening throws, because Stop cleared it and
                    // Start only sets it after open returns.
                    if (!_running)
                    {
                        _portName = backupStateValue;
                        Start();
                    }
                    else
                    {
                        _portName = value;
                    }

                }
                else
                {
                    _portName = value;
                }
            }
        }


        private int _baudRate;
        /// <summary>
        /// Read only by open, so a new rate takes effect at the next Start or port reopen.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        /// <summary>
        /// A blank value, "*", or a "*" entry in the comma list admits every sender; see
        /// checkSender.
        /// </summary>
        public string AlowedSender
        {
            get;
            set;
        }
        public bool DebugMode
        {
            get;
            set;
        }

        /// <summary>
        /// Regular expression whose matches are removed from outgoing message text; null removes
        /// nothing.
        /// </summary>
        public string SMSCharRegex
        {
            get;
            set;
        }

        public SMSService()
        {
            // Default accepts every sender.
            AlowedSender = "*";

            _recBuffer = string.Empty;
            startTimmer();

            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }
        }

        /// <summary>
        /// Resets the state, closes a port left from an earlier run, opens the configured one and
        /// starts a fresh worker. Returns false and clears the port when opening throws.
        /// </summary>
        public bool Start()
        {
            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }

            bool result = false;

            try
            {
                if (_running && _serialPort != null)
                {
                    close();
                }

                open();

                _running = true;
                _workerTask = new Thread(workerThread);
                lock (_lockState)
                {
                    // Set before the thread starts so its first pass through the switch sees idle
                    // instead of portNotInitialized.
                    _state = modemState.idle;
                }
                _workerTask.Start();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Start:" + ex.Message + ", " + ex.StackTrace });
                // With the port cleared, IsRunning reports false and the state stays
                // portNotInitialized.
                this._serialPort = null;
            }

            return result;
        }

        /// <summary>
        /// True only while the flag is set and a port object exists; on non-Windows a missing
        /// device path leaves the port null even after Start returned true.
        /// </summary>
        public bool IsRunning()
        {
            return _running && _serialPort != null;
        }

        /// <summary>
        /// Clears the flag, then gives the worker up to one second (20 polls of 50 ms) to leave its
        /// loop before aborting it. Exceptions during this wait are swallowed, and the port is
        /// closed and the state reset either way.
        /// </summary>
        public void Stop()
        {
            try
            {
                _running = false;

                for (int i = 0; _workerTask != null && i < 20 && _workerTask.IsAlive; i++)
                {
                    Thread.Sleep(50);
                }

                if (_workerTask.IsAlive)
                {
                    _workerTask.Abort();
                }

            }
            catch
            {
            }

            this._workerTask = null;

            close();

            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }
        }

        /// <summary>
        /// On Windows the port is opened by name; elsewhere the name is treated as a device path
        /// and nothing is opened unless that file exists. The receive buffer is cleared so no text
        /// from a previous port survives.
        /// </summary>
        private void open()
        {
            if (this._serialPort != null)
            {
                close();
            }

            bool cond = true;

            // PlatformID names of the Windows family, such as Win32NT, begin with "Win".
            if (!Environment.OSVersion.Platform.ToString().StartsWith("Win"))
                cond = cond && File.Exists(this._portName);


            if (cond)
            {
                this._serialPort = new SerialPort();
                this._serialPort.PortName = this._portName;
                this._serialPort.BaudRate = this._baudRate;

                _recBuffer = string.Empty;

                // Short timeouts keep a single read or write from blocking the polling loops for
                // long.
                this._serialPort.ReadTimeout = 300;
                this._serialPort.WriteTimeout = 300;

                this._serialPort.Encoding = Encoding.GetEncoding("iso-8859-1");

                if (!this._serialPort.IsOpen)
                {
                    this._serialPort.Open();
                }
            }
        }

        /// <summary>
        /// Close and Dispose run only for an existing port; the finally nulls the field even when
        /// closing throws, so that exception still propagates but later calls see no port.
        /// </summary>
        private void close()
        {
            try
            {
                if (this._serialPort != null)
                {
                    this._serialPort.Close();
                    this._serialPort.Dispose();
                }
            }
            finally
            {
                this._serialPort = null;
            }
        }

        /// <summary>
        /// Runs on the thread Start creates: it sends AT^CURC=0 once, then loops while _running,
        /// acting on _state and sleeping about one second between passes.
        /// </summary>
        private void workerThread()
        {
            // Invariant culture on this thread, so int.Parse of message indices and any formatting
            // here ignore the machine's locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            try
            {
                // A failure here is only logged in debug mode; polling starts regardless.
                if (!executeCommand("AT^CURC=0", 2000))
                {
                    if (DebugMode)
                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "AT^CURC=0 command error." });
                }
            }
            catch (Exception) { };


            while (_running)
            {
                try
                {
                    switch (_state)
                    {
                        case modemState.idle:
                            // Claims the port by turning idle into readingSms under the lock.
                            // While a sender holds sendingSMS this loop keeps polling every 50 ms,
                            // and it exits early when the state turns to internalError or
                            // portNotInitialized.
                            while (_state != modemState.readingSms)
                            {
                                lock (_lockState)
                                {
                                    if (_state == modemState.idle)
                                        _state = modemState.readingSms;

                                    if (_state == modemState.internalError || _state == modemState.portNotInitialized)
                                    {
                                        break;
                                    }

                                    Thread.Sleep(50);
                                }
                            };

                            // Drains and drops whatever the modem sent unprompted before the
                            // command sequence starts.
                            readData();

                            //Ignore any old messages
                            _recBuffer = string.Empty;

                            bool setToIdle = false;

                            // AT checks that the modem answers, AT+CMGF=1 selects text mode and
                            // AT+CMGL="ALL" lists every stored message. Each step runs only if the
                            // previous one returned OK, and a failure at any step sets
                            // internalError. After each success the flag is rechecked so Stop is
                            // not held up by the rest of the sequence.
                            if (executeCommand("AT", 1000))
                            {
                                if (!_running)
                                    break;

                                _recBuffer = string.Empty;

                                if (executeCommand("AT+CMGF=1", 1000))
                                {
                                    if (!_running)
                                        break;

                                    _recBuffer = string.Empty;

                                    if (executeCommand("AT+CMGL=\"ALL\"", 5000))
                                    {
                                        if (!_running)
                                            break;

                                        // Only a successful listing returns the state to idle at
                                        // the end of this pass.
                                        setToIdle = true;
                                        // Parsed before the buffer is cleared, because the listing
                                        // exists only in _recBuffer.
                                        ShortMessageCollection msgCollection = parseMessages(_recBuffer);
                                        _recBuffer = string.Empty;

                                        //Delete all messages
                                        foreach (ShortMessage msg in msgCollection)
                                        {
                                            // Every listed message is deleted from the modem by
                                            // index before any handler runs, so it is not listed
                                            // again on the next pass even if a handler throws.
                                            if (executeCommand("AT+CMGD=" + msg.Index, 5000))
                                            {
                                                _recBuffer = string.Empty;
                                            }
                                        }

                                        foreach (ShortMessage msg in msgCollection)
                                        {
                                            if (DebugMode)
                                                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.INFO, Description = "Received SMS, sender:" + msg.Sender + ", message:" + msg.Message });

                                            if (checkSender(msg.Sender))
                                            {
                                                //Shortcuts
                                                foreach (SMSShortcut item in this.SMSShortcutCollection)
                                                {
                                                    // Case-insensitive comparison against the trimmed
                                                    // message text; the first matching shortcut replaces
                                                    // the whole text with its command and ends the
                                                    // search. For example, a shortcut "st" with command
                                                    // "status all" turns an incoming " ST " into "status
                                                    // all".
                                                    if (item.Shortcut.ToLower().Equals(msg.Message.ToLower().Trim()))
                                                    {
                                                        if (DebugMode)
                                                            Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.INFO, Description = "Replace shortcut:" + item.Shortcut + "->" + item.Command });
                                                        msg.Message = item.Command;
                                                        break;
                                                    }
                                                }

                                                //Raise event
                                                if (ShortMessageReceivedEvent != null)
                                                {
                                                    // Handlers run synchronously on this thread while
                                                    // the state is still readingSms, so a sender waiting
                                                    // in SendSMS stays blocked until they return. An
                                                    // exception from a handler skips the remaining
                                                    // messages and leads to internalError through the
                                                    // catch below.
                                                    ShortMessageReceivedEvent(msg);
                                                }
                                            }
                                            else
                                            {
                                                if (DebugMode)
                                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.INFO, Description = "Invalid sender:" + msg.Sender });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lock (_lockState)
                                        {
                                            _state = modemState.internalError;
                                        }

                                        if (DebugMode)
                                            Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "AT+CMGL=\"ALL\" command error." });
                                    }
                                }
                                else
                                {
                                    lock (_lockState)
                                    {
                                        _state = modemState.internalError;
                                    }

                                    if (DebugMode)
                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "AT+CMGF=1 command error." });
                                }
                            }
                            else
                            {
                                lock (_lockState)
                                {
                                    _state = modemState.internalError;
                                }

                                if (DebugMode)
                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "AT command error." });
                            }

                            if (setToIdle)
                            {
                                lock (_lockState)
                                {
                                    _state = modemState.idle;
                                }
                            }

                            break;
                        // A sender owns the port; the worker waits for the next pass.
                        case modemState.sendingSMS:
                            break;
                        // Recovery waits 2 s, closes the port, waits 3 s, reopens it and marks the
                        // state idle. If open throws, the state remains internalError and recovery
                        // repeats on the next pass.
                        case modemState.internalError:
                            if (_running)
                            {
                                if (DebugMode)
                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Internal error. Close/Open modem port." });

                                Thread.Sleep(2000);
                                close();
                                Thread.Sleep(3000);
                                open();

                                lock (_lockState)
                                {
                                    _state = modemState.idle;
                                }
                            }
                            break;
                        // Nothing to do until Start or recovery sets another state.
                        default: //portNotInitialized
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only errors that occur while a port exists force recovery; with no port the
                    // state is left as it is.
                    if (_serialPort != null)
                    {
                        lock (_lockState)
                        {
                            _state = modemState.internalError;
                        }

                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Error thread:" + ex.Message + ", " + ex.StackTrace });
                    }
                }

                // The one-second pause is split into two halves with a recheck, so a Stop during
                // the first half ends the pause after at most 500 ms.
                if (_running)
                    Thread.Sleep(500);

                if (_running)
                    Thread.Sleep(500);
            }//while
        }

        //Output Sample
        //AT+CMGL="ALL"
        //+CMGL: 1,"REC UNREAD","<phone>",,"11/05/24,16:06:20+08"
        //Test
        //+CMGL: 2,"REC UNREAD","<phone>",,"2013/05/24,16:06:33+08"
        //Test 02
        //+CMGL: 3,"REC UNREAD","<phone>",,"2013/05/24,16:06:47+08"
        //Test 3
        public ShortMessageCollection parseMessages(string input)
        {
            // Scans the AT+CMGL listing for each header followed by one text line. The groups give
            // index, status, sender, the field between sender and date, the timestamp and the
            // text. Traced on the first sample entry: Index 1, Status REC UNREAD, Sender the
            // quoted number, Alphabet empty, Sent 11/05/24,16:06:20+08, Message Test. Only the
            // first line of a body is captured, and input with no match yields an empty
            // collection.
            ShortMessageCollection resultCol = new ShortMessageCollection();
            Regex rx = new Regex("\\+CMGL: (\\d+),\"(.+)\",\"(.+)\",(.*),\"(.+)\"\\r\\n(.+)\\r\\n");

            for (Match m = rx.Match(input); m.Success; m = m.NextMatch())
            {
                ShortMessage item = new ShortMessage();
                item.Index = int.Parse(m.Groups[1].Value);
                item.Status = m.Groups[2].Value;
                item.Sender = m.Groups[3].Value;
                item.Alphabet = m.Groups[4].Value;
                item.Sent = m.Groups[5].Value;
                item.Message = m.Groups[6].Value;
                resultCol.Add(item);
            }

            return resultCol;
        }

        private void startTimmer()
        {
            _timmer = DateTime.Now;
        }

        /// <summary>
        /// True once more than timeout milliseconds have passed since the last startTimmer call.
        /// </summary>
        private bool isTimeout(int timeout)
        {
            return timerMiliseconds() > timeout;
        }

        /// <summary>
        /// Elapsed milliseconds since startTimmer, measured on the system clock.
        /// </summary>
        private double timerMiliseconds()
        {
            return (DateTime.Now - _timmer).TotalMilliseconds;
        }


        /// <summary>
        /// Returns every byte the driver reports as already waiting, looping because one Read may
        /// return fewer bytes than asked. With no port or nothing waiting the array is empty, and
        /// an error is logged only in debug mode.
        /// </summary>
        private byte[] readData()
        {
            int bytes = 0;
            byte[] bytesToRead = new byte[0];

            try
            {
                if (_serialPort != null)
                {
                    bytes = _serialPort.BytesToRead;
                    bytesToRead = new byte[bytes];

                    if (bytes > 0)
                    {
                        int totalRead = 0;
                        int justRead;

                        do
                        {
                            justRead = _serialPort.Read(bytesToRead, totalRead, bytes - totalRead);
                            totalRead += justRead;
                        }
                        while (totalRead < bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Error readData:" + ex.Message + ", " + ex.StackTrace });
            }

            return bytesToRead;
        }

        /// <summary>
        /// Sends one command terminated by CR, then polls every 50 ms, draining all waiting bytes
        /// into _recBuffer, until the buffer holds a final OK or the "&gt; " prompt that AT+CMGS
        /// gives before the message body. Returns false on timeout, with no port, or if writing
        /// throws. ERROR replies are not recognised, so they end as a timeout. The success check
        /// searches the whole buffer, which is why callers clear it beforehand.
        /// </summary>
        private bool executeCommand(string command, int respondTimeout)
        {
            bool result = false;

            try
            {
                if (_serialPort != null)
                {
                    _serialPort.Write(command + "\r");
                    startTimmer();
                    while (!isTimeout(respondTimeout))
                    {
                        byte[] bytes = new byte[0];

                        do
                        {
                            bytes = readData();
                            _recBuffer += Encoding.UTF8.GetString(bytes);
                        }
                        while (bytes.Length > 0);

                        if (_recBuffer.Contains("\r\nOK\r\n") || _recBuffer.Contains("\r\n> "))
                        {
                            result = true;
                            break;
                        }

                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "executeCommand:" + ex.Message + ", " + ex.StackTrace });
            }

            return result;
        }

        /// <summary>
        /// Log domain attached to every entry written here.
        /// </summary>
        private const string SMSLogDomain = "LanveVexSMSInterface";

        /// <summary>
        /// Entry point for outgoing texts, callable from any thread. It waits until it can switch
        /// the state from idle to sendingSMS under the lock, then runs SendSMSInternal, which sets
        /// the state back. Returns false immediately when there is no port, and also when the state
        /// is or becomes portNotInitialized or internalError while waiting.
        /// </summary>
        public bool SendSMS(string phoneNo, string message)
        {
            if (_serialPort != null)
            {
                //waiting for new state
                while (_state == modemState.sendingSMS)
                {
                    Thread.Sleep(50);
                }

                bool sending = false;
                while (!sending)
                {
                    if (_state == modemState.portNotInitialized || _state == modemState.internalError)
                    {
                        return false;
                    }

                    if (_state == modemState.sendingSMS)
                    {
                        // Another sender holds the port, so this one backs off for 5 s between
                        // checks.
                        Thread.Sleep(5000);
                    }
                    else //waiting for idle or readingSms
                    {
                        // While the worker is reading, poll every 50 ms until it hands the port
                        // back.
                        if (_state != modemState.idle)
                        {
                            Thread.Sleep(50);
                        }
                        else //modemState.idle
                        {
                            lock (_lockState)
                            {
                                // Rechecked under the lock because the worker may have claimed the
                                // port after the unlocked read.
                                if (_state == modemState.idle)
                                {
                                    _state = modemState.sendingSMS;
                                    sending = true;
                                }
                                else
                                {
                                    Thread.Sleep(50);
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                return false;
            }

            return SendSMSInternal(phoneNo, message);
        }

        /// <summary>
        /// Cleans the inputs, then sends in text mode: AT, AT+CMGF=1, then AT+CMGS with the quoted
        /// number, which must produce the "&gt; " prompt, and finally the body followed by Ctrl-Z
        /// (char 26), which submits it. Success returns the state to idle; a failed step sets
        /// internalError so the worker reopens the port. Returns true only when the final submit
        /// gets OK within 3 s.
        /// </summary>
        public bool SendSMSInternal(string phoneNo, string message)
        {
            // An empty pattern matches only empty positions, so a null SMSCharRegex leaves the
            // text unchanged.
            message = Regex.Replace(message, SMSCharRegex ?? String.Empty, String.Empty);
            // Removes quote, CR, LF, Ctrl-Z and ESC from the number, since any of them would end
            // the quoted argument, the command line or the message entry early. A null number
            // becomes empty.
            phoneNo = Regex.Replace(phoneNo ?? String.Empty, "[\"\\r\\n\\u001A\\u001B]", String.Empty);
            bool result = false;

            if (DebugMode)
                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.INFO, Description = "Send SMS, phoneNo:" + phoneNo + ", message:" + message });

            try
            {
                if (_serialPort != null)
                {
                    // Discards unsolicited output so the first check sees only its own reply.
                    readData();
                    _recBuffer = string.Empty; //ignore old messages

                    if (executeCommand("AT", 500))
                    {
                        _recBuffer = string.Empty;

                        if (executeCommand("AT+CMGF=1", 500))
                        {
                            _recBuffer = string.Empty;

                            if (executeCommand("AT+CMGS=\"" + phoneNo + "\"", 500))
                            {
                                _recBuffer = string.Empty;

                                if (executeCommand(message + (char)26, 3000))
                                {
                                    result = true;
                                    lock (_lockState)
                                    {
                                        _state = modemState.idle;
                                    }

                                    if (DebugMode)
                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.WARN, Description = "Send SMS OK." });

                                }
                                else
                                {
                                    lock (_lockState)
                                    {
                                        _state = modemState.internalError;
                                    }

                                    if (DebugMode)
                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Send SMS error, x1A command." });
                                }

                                _recBuffer = string.Empty;
                            }
                            else
                            {
                                lock (_lockState)
                                {
                                    _state = modemState.internalError;
                                }

                                if (DebugMode)
                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Send SMS error, AT+CMGS= command." });
                            }
                        }
                        else
                        {
                            lock (_lockState)
                            {
                                _state = modemState.internalError;
                            }

                            if (DebugMode)
                                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Send SMS error, AT+CMGF=1 command." });
                        }
                    }
                    else
                    {
                        lock (_lockState)
                        {
                            _state = modemState.internalError;
                        }

                        if (DebugMode)
                            Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "Send SMS error, AT command." });
                    }
                }
                else
                {
                    if (DebugMode)
                        Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.INFO, Description = "Send SMS, Port not open." });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = SMSService.SMSLogDomain, Level = Logger.LogLevel.ERROR, Description = "SendSMS:" + ex.Message + ", " + ex.StackTrace });
            }

            return result;
        }

        /// <summary>
        /// Allows a sender when AlowedSender is blank or "*"; otherwise splits it on commas and
        /// requires an exact, case-sensitive match or a "*" item. Items are not trimmed, so with
        /// "+111, +222" the sender +222 does not match the item " +222", while "+111,+222" accepts
        /// +222 and rejects +333.
        /// </summary>
        private bool checkSender(string sender)
        {
            bool result = false;

            if (AlowedSender.Trim() == string.Empty || AlowedSender.Trim() == "*")
            {
                result = true;
            }
            else
            {
                string[] senders = AlowedSender.Split(',');

                foreach (string item in senders)
                {
                    if (item == "*")
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        if (item == sender)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }
    }
}
