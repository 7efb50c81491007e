/*
 * Drives InterfaceImplementation through its integer handles and checks each result. A finished
 * send is confirmed against a local netDumbster SMTP server. SendEmail returns before delivery
 * ends, so the delivery tests poll the status through waitWhileSending. From the assertions, 1
 * means success, -1 means a refused call or unknown handle, and destination types 0, 1 and 2 show
 * as To, CC and Bcc. After a send, status 3 follows a delivery and 0 follows a failed connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CSharpServer;
using netDumbster.smtp;
using Xunit;

// The handle table of InterfaceImplementation is static and not thread-safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpServer.Tests
{
    public class EmailTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own
        /// InterfaceImplementation object.
        /// </summary>
        private readonly IManagedInterface mail = new InterfaceImplementation();

        private int createEmail(int port)
        {
            return mail.CreateEmail("localhost", "mailer", "secret-pass", port, "sender@example.com");
        }

        /// <summary>
        /// Returns the status read after the loop, which can still be 2 if 30 seconds pass while
        /// sending.
        /// </summary>
        private int waitWhileSending(int handle)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (mail.GetEmailStatus(handle) == 2 && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            return mail.GetEmailStatus(handle);
        }

        [Fact]
        public void ComposedEmailShowsEverythingSet()
        {
            Assert.Equal(33, mail.PrintHi("native caller"));
            // GetTempFileName creates an empty file, so the attachment path exists when it is
            // attached.
            string attachment = Path.GetTempFileName();
            // Port 587 is only echoed in the text, because this test never sends.
            int handle = createEmail(587);

            Assert.True(handle >= 0);
            Assert.Equal(1, mail.SetUseSSL(handle, true));
            Assert.Equal(1, mail.SetEmailSubject(handle, "Quarterly report"));
            Assert.Equal(1, mail.AppendEmailBodyText(handle, "First line"));
            Assert.Equal(1, mail.AppendEmailBodyText(handle, "Second line"));
            Assert.Equal(1, mail.AddDestinationEmail(handle, "to@example.com", 0));
            Assert.Equal(1, mail.AddDestinationEmail(handle, "cc@example.com", 1));
            Assert.Equal(1, mail.AddDestinationEmail(handle, "bcc@example.com", 2));
            Assert.Equal(1, mail.AttachFileToEmail(handle, attachment));
            string text = mail.GetEmailAsString(handle);

            Assert.Contains("Host: localhost", text);
            Assert.Contains("Port: 587", text);
            Assert.Contains("Use SSL: True", text);
            Assert.Contains("User Name: mailer", text);
            // The text shows a mask where the password would be, and the next assertion checks
            // that the real password never appears.
            Assert.Contains("Password: *****", text);
            Assert.DoesNotContain("secret-pass", text);
            Assert.Contains("From: sender@example.com", text);
            Assert.Contains("To: to@example.com", text);
            Assert.Contains("CC: cc@example.com", text);
            Assert.Contains("Bcc: bcc@example.com", text);
            Assert.Contains("Prioirity: Normal", text);
            Assert.Contains("Subject: Quarterly report", text);
            // Each appended line is joined to the previous one with Environment.NewLine.
            Assert.Contains("Mail Body: First line" + Environment.NewLine + "Second line", text);
            // Only the file name is listed, not the temporary folder path.
            Assert.Contains("Attachments: " + Path.GetFileName(attachment), text);

            // Priority 2 reads as High here and reaches the SMTP server as "urgent" in
            // SentEmailReachesTheServer.
            Assert.Equal(1, mail.SetEmailPriority(handle, 2));
            Assert.Contains("Prioirity: High", mail.GetEmailAsString(handle));
            mail.CloseEmail(handle);
            File.Delete(attachment);
        }

        [Fact]
        public void ExportWritesTheEmailAndAppendsTheNextExport()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(folder, "export.txt");
            int handle = createEmail(25);
            mail.SetEmailSubject(handle, "Exported subject");

            Assert.Equal(1, mail.ExportEmailAsTextFile(handle, file));
            string once = File.ReadAllText(file);
            Assert.Contains("Exported email on", once);
            Assert.Contains(mail.GetEmailAsString(handle), once);

            // A second export appends to the file instead of replacing it, so the first export
            // stays as the prefix.
            Assert.Equal(1, mail.ExportEmailAsTextFile(handle, file));
            string twice = File.ReadAllText(file);
            Assert.StartsWith(once, twice);
            // Splitting on the header gives one more piece than there are headers: two headers
            // make three pieces, and 3 - 1 = 2.
            Assert.Equal(2, twice.Split("Exported email on").Length - 1);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SentEmailReachesTheServer()
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start();
            // The server picks its own port, which the email then targets.
            int handle = createEmail(server.Configuration.Port);
            mail.SetEmailSubject(handle, "Delivered subject");
            mail.AppendEmailBodyText(handle, "Hello");
            mail.AddDestinationEmail(handle, "to@example.com", 0);
            mail.AddDestinationEmail(handle, "cc@example.com", 1);
            mail.SetEmailPriority(handle, 2);

            // A return of 1 only means the send was accepted; delivery is confirmed by the status
            // poll below.
            Assert.Equal(1, mail.SendEmail(handle, 10000));

            Assert.Equal(3, waitWhileSending(handle));
            Assert.Equal("Mail sent sucessfully!", mail.GetDetailedSendError(handle));
            Assert.Equal(1, server.ReceivedEmailCount);
            SmtpMessage received = server.ReceivedEmail[0];
            Assert.Equal("Delivered subject", received.Subject);
            Assert.Equal("to@example.com", Assert.Single(received.ToAddresses).Address);
            Assert.Equal("cc@example.com", Assert.Single(received.CcAddresses).Address);
            Assert.Equal("urgent", received.Priority);
            mail.CloseEmail(handle);
        }

        [Fact]
        public void ClosedHandleAnswersAsUnknown()
        {
            int handle = createEmail(25);

            Assert.Equal(1, mail.CloseEmail(handle));

            // After CloseEmail, every handle call returns -1, including a second close, and the
            // two string getters return fixed messages.
            Assert.Equal(-1, mail.SetUseSSL(handle, true));
            Assert.Equal(-1, mail.SetEmailSubject(handle, "s"));
            Assert.Equal(-1, mail.AppendEmailBodyText(handle, "b"));
            Assert.Equal(-1, mail.SetEmailPriority(handle, 1));
            Assert.Equal(-1, mail.AttachFileToEmail(handle, "a"));
            Assert.Equal(-1, mail.AddDestinationEmail(handle, "to@example.com", 0));
            Assert.Equal(-1, mail.ExportEmailAsTextFile(handle, "e"));
            Assert.Equal(-1, mail.SendEmail(handle, 1000));
            Assert.Equal(-1, mail.GetEmailStatus(handle));
            Assert.Equal(-1, mail.CloseEmail(handle));
            Assert.Equal("The Email does not exist.", mail.GetDetailedSendError(handle));
            Assert.Equal("ERROR: Invalid Email Handle!", mail.GetEmailAsString(handle));
        }

        [Fact]
        public void MalformedFromAddressCreatesNoEmail()
        {
            // A malformed From address yields -1 instead of a handle.
            Assert.Equal(-1, mail.CreateEmail("localhost", "mailer", "pass", 25, "not an address"));
        }

        [Fact]
        public void EmailWithAFailedPartIsNotSent()
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start();
            int badRecipient = createEmail(server.Configuration.Port);
            int badAttachment = createEmail(server.Configuration.Port);
            // This handle gets a valid recipient, so its only failed part is the missing
            // attachment.
            mail.AddDestinationEmail(badAttachment, "to@example.com", 0);

            Assert.Equal(-1, mail.AddDestinationEmail(badRecipient, "not an address", 0));
            Assert.StartsWith("Error - DestinationEmail property:", mail.GetDetailedSendError(badRecipient));
            Assert.Equal(-1, mail.AttachFileToEmail(badAttachment, Path.Combine(Path.GetTempPath(), "no-such-file.bin")));
            Assert.StartsWith("Error - AttachFile property:", mail.GetDetailedSendError(badAttachment));

            // Once a part has failed, SendEmail refuses with -1, the status stays 1 and the server
            // receives nothing.
            Assert.Equal(-1, mail.SendEmail(badRecipient, 10000));
            Assert.Equal(-1, mail.SendEmail(badAttachment, 10000));
            Assert.EndsWith("The email does not have all required information", mail.GetDetailedSendError(badRecipient));
            Assert.Equal(1, mail.GetEmailStatus(badRecipient));
            Assert.Equal(1, mail.GetEmailStatus(badAttachment));
            Assert.Equal(0, server.ReceivedEmailCount);
        }

        [Fact]
        public void SendToAClosedPortFailsAndCanBeSentAgain()
        {
            // Port 0 asks the OS for a free port; stopping the listener right away leaves that
            // port with nobody listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            int handle = createEmail(port);
            mail.AddDestinationEmail(handle, "to@example.com", 0);

            mail.SendEmail(handle, 10000);

            // The failed connection surfaces afterwards as status 0, not as the return value of
            // SendEmail.
            Assert.Equal(0, waitWhileSending(handle));
            Assert.StartsWith("Mail send error", mail.GetDetailedSendError(handle));

            using SimpleSmtpServer server = SimpleSmtpServer.Start(port);
            // The same handle sends successfully once a server listens, so a failed send leaves
            // the email reusable.
            Assert.Equal(1, mail.SendEmail(handle, 10000));
            Assert.Equal(3, waitWhileSending(handle));
            Assert.Equal(1, server.ReceivedEmailCount);
        }

        [Fact]
        public void UnknownDestinationTypeAddsATo()
        {
            int handle = createEmail(25);

            // Type 7 is outside 0 to 2 and still adds a To recipient.
            Assert.Equal(1, mail.AddDestinationEmail(handle, "other@example.com", 7));

            Assert.Contains("To: other@example.com", mail.GetEmailAsString(handle));
        }
    }
}
