using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SMSGateway;
using Xunit;

namespace DriverTests
{
    // Runs on the modem stand-in: stubs/modem/modem.py on a link of the test's own.
    public class SMSGatewayTests : HostTest
    {
        private readonly string _folder = TempDirectory();
        private readonly Lines _sent = new Lines();
        private readonly List<Process> _modems = new List<Process>();

        private string StartModem(string name)
        {
            string link = Path.Combine(_folder, name);
            // The arguments are the script, the link path where the modem appears, and the inbox
            // file it reads messages from.
            _modems.Add(StartProcess("python3", RepoFile("stubs/modem/modem.py") + " " + link + " " + Path.Combine(_folder, "inbox"), _sent));
            WaitUntil(() => File.Exists(link));
            return link;
        }

        private void Configure(string port, string alowedSender)
        {
            // AlowedSender is spelled as the service reads it. SMSCharRegex matches the characters
            // to strip, which is everything except letters, digits, spaces and "+". The one
            // shortcut maps the text "light on" to a host command.
            File.WriteAllText(Path.Combine(ConfigDirectory, "SMSService.xml"),
                "<SMSService><PortName>" + port + "</PortName><BaudRate>9600</BaudRate><AlowedSender>" + alowedSender + "</AlowedSender>" +
                "<SMSCharRegex>[^a-zA-Z0-9 +]</SMSCharRegex><SMSShortcutCollection><SMSShortcut><Shortcut>light on</Shortcut>" +
                "<Command>Virtual ControlOn N1S0</Command></SMSShortcut></SMSShortcutCollection></SMSService>");
            Restart();
        }

        public override void Dispose()
        {
            // The host is closed before the modems are killed.
            base.Dispose();
            foreach (Process modem in _modems)
            {
                modem.Kill();
            }
        }

        [Fact]
        public void TheServiceOpensItsPortAndFallsBackWhenANewOneFails()
        {
            string modem = StartModem("modem");
            Configure(modem, "*");

            // Start answers "True" once the port has opened.
            Assert.Equal("True", Run("SMS Start"));
            Assert.Equal("True", Run("SMS IsRunning"));

            // A plain file cannot be opened as a modem port. The service must keep its old port
            // and keep running.
            string notAPort = Path.Combine(_folder, "file");
            File.WriteAllText(notAPort, "");
            Run("SMS set_PortName " + notAPort);
            Assert.Equal(modem, Run("SMS get_PortName"));
            Assert.Equal("True", Run("SMS IsRunning"));

            // A second modem on a port that works replaces the first, and the service is still
            // running afterwards.
            string other = StartModem("other");
            Run("SMS set_PortName " + other);
            Assert.Equal(other, Run("SMS get_PortName"));
            Assert.Equal("True", Run("SMS IsRunning"));

            Run("SMS Stop");
            Assert.Equal("False", Run("SMS IsRunning"));

            // With a port that does not exist, Start leaves the service stopped.
            Run("SMS set_PortName " + Path.Combine(_folder, "missing"));
            Run("SMS Start");
            Assert.Equal("False", Run("SMS IsRunning"));
        }

        [Fact]
        public void StoredMessagesFromAllowedSendersAreReceivedWithTheirShortcut()
        {
            Configure(StartModem("modem"), "+100,+101");
            // Only +100 and +101 are allowed senders, so the message from +200 must be dropped.
            // "Light On" matches the shortcut "light on", so letter case is ignored, and the
            // message is printed as the shortcut's command.
            WriteAtOnce(Path.Combine(_folder, "inbox"), "+100\tLight On\n+200\tspam\n+101\thello there\n");

            Run("SMS Start");

            Assert.True(Output.WaitFor("sms +100 Virtual ControlOn N1S0"));
            Assert.True(Output.WaitFor("sms +101 hello there"));
            // The allowed messages were awaited first, so the message from +200 would have been
            // seen by now if it had been passed on.
            Assert.False(Output.Contains("sms +200 spam"));

            // The new inbox holds only one message. The count check then shows that messages
            // already received are not reported again.
            WriteAtOnce(Path.Combine(_folder, "inbox"), "+100\tagain\n");
            Assert.True(Output.WaitFor("sms +100 again"));
            Assert.Equal(1, Output.Count("sms +101 hello there"));
        }

        [Fact]
        public void SendSMSStripsTheRegexCharactersAndSends()
        {
            Configure(StartModem("modem"), "*");
            // Sending before Start answers "False".
            Assert.Equal("False", Run("SMS SendSMS +300 not started"));

            Run("SMS Start");

            // The regex removes "!", "{" and "}", so "Hi! all {ok}" is sent as "Hi all ok".
            Assert.Equal("True", Run("SMS SendSMS +300 Hi! all {ok}"));
            Assert.True(_sent.WaitFor("sent +300 Hi all ok"));
        }

        [Fact]
        public void WithoutSMSCharRegexTheTextIsSentAsItIs()
        {
            // There is no Configure call, so there is no SMSService.xml and no regex. Port and
            // baud rate are set by commands instead.
            Run("SMS set_PortName " + StartModem("modem"));
            Run("SMS set_BaudRate 9600");
            Run("SMS Start");

            Assert.Equal("True", Run("SMS SendSMS +300 Hi! {ok}"));
            Assert.True(_sent.WaitFor("sent +300 Hi! {ok}"));
        }

        [Fact]
        public void AFailedSendLeavesTheServiceReceivingAndSending()
        {
            Configure(StartModem("modem"), "*");
            string inbox = Path.Combine(_folder, "inbox");
            Run("SMS Start");
            WriteAtOnce(inbox, "+100\tfirst\n");
            Assert.True(Output.WaitFor("sms +100 first"));

            // An inbox.error file holding a modem command makes this send answer "False". The rest
            // of the test checks that receiving and sending both still work afterwards.
            File.WriteAllText(inbox + ".error", "AT+CMGF=1");
            Assert.Equal("False", Run("SMS SendSMS +300 lost"));

            WriteAtOnce(inbox, "+100\tsecond\n");
            Assert.True(Output.WaitFor("sms +100 second"));
            // inbox.error is not removed, yet this send must answer "True".
            Assert.Equal("True", Run("SMS SendSMS +300 again"));
        }

        [Fact]
        public void ThreeSendersAtOnceEachSendTheirOwnMessage()
        {
            Configure(StartModem("modem"), "*");
            string inbox = Path.Combine(_folder, "inbox");
            Run("SMS Start");
            // Twelve messages are queued, and the test waits until the inbox file is empty, so
            // receiving is busy while the sends start.
            WriteAtOnce(inbox, string.Concat(Enumerable.Repeat("+100\tx\n", 12)));
            // The sends below overlap the service's reading of the modem.
            WaitUntil(() => new FileInfo(inbox).Length == 0);

            // Each send runs on a task of its own, marked LongRunning. All three must answer
            // "True", and each text must reach the modem unchanged and unmixed.
            Task<string>[] senders = new[] { "one", "two", "three" }.Select(text =>
                Task.Factory.StartNew(() => Run("SMS SendSMS +300 " + text), TaskCreationOptions.LongRunning)).ToArray();

            Assert.Equal(new[] { "True", "True", "True" }, senders.Select(sender => sender.Result));
            Assert.True(_sent.WaitFor("sent +300 one"));
            Assert.True(_sent.WaitFor("sent +300 two"));
            Assert.True(_sent.WaitFor("sent +300 three"));
        }

        [Fact]
        public void ParseMessagesReadsTheModemListing()
        {
            // parseMessages is called directly on a raw listing. Each "+CMGL:" line gives the
            // index, status, sender and time, and the message text is on the line below. The two
            // times use two-digit and four-digit years, and both are kept as plain text.
            ShortMessageCollection messages = new SMSService().parseMessages(
                "AT+CMGL=\"ALL\"\r\n+CMGL: 1,\"REC UNREAD\",\"+38640111222\",,\"11/05/24,16:06:20+08\"\r\nTest\r\n" +
                "+CMGL: 2,\"REC READ\",\"+38640333444\",,\"2013/05/24,16:06:33+08\"\r\nTest 02\r\n\r\nOK\r\n");

            Assert.Equal(2, messages.Count);
            Assert.Equal(1, messages[0].Index);
            Assert.Equal("REC UNREAD", messages[0].Status);
            Assert.Equal("+38640111222", messages[0].Sender);
            Assert.Equal("11/05/24,16:06:20+08", messages[0].Sent);
            Assert.Equal("Test", messages[0].Message);
            Assert.Equal("Test 02", messages[1].Message);
            // With index 1, getMessageLevel picks the word after the first space in "Test 02",
            // which is "02".
            Assert.Equal("02", messages[1].getMessageLevel(1));
        }
    }
}
