using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using SmtpServer;
using Xunit;

namespace MiteRex.Tests.Imaging
{
    /// <summary>
    /// The notification runs in an AppDomain of its own: its screenshot starts Mono's Windows Forms, which then serves
    /// timers only on the thread that started it, so in the tests' domain it would leave other tests' timers dead.
    /// </summary>
    public class EmailNotificationTests : IDisposable
    {
        /// <summary>
        /// Derives from MarshalByRefObject, so the test domain gets a proxy and every call runs in
        /// the notification domain.
        /// </summary>
        public sealed class Notifier : MarshalByRefObject
        {
            readonly EmailNotification notification = new EmailNotification();
            readonly StringWriter output = new StringWriter();

            /// <summary>
            /// This redirects Console only inside the notification domain. Its error messages are
            /// read back through Output.
            /// </summary>
            public Notifier() { Console.SetOut(output); }

            public string Output => output.ToString();

            /// <summary>Sends (in the background) and returns the size of the screen it shoots.</summary>
            public Size Email(int port, string password)
            {
                // The stand-in's certificate is self-signed: trusted here as a site trusts its own mail server.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => true;
                notification.Email(new EmailNotification.EmailCredentials("lab@mail.test", "user@mail.test", port, "127.0.0.1", "", "Run complete", "<b>Section 12</b>", password));
                // The screen is measured in the same domain that takes the screenshot.
                return Screen.PrimaryScreen.Bounds.Size;
            }
        }

        /// <summary>
        /// Reuses the current setup so the new domain can load the test assembly.
        /// </summary>
        readonly AppDomain domain = AppDomain.CreateDomain("notification", null, AppDomain.CurrentDomain.SetupInformation);
        readonly Notifier notifier;

        public EmailNotificationTests() { notifier = (Notifier)domain.CreateInstanceAndUnwrap(typeof(Notifier).Assembly.FullName, typeof(Notifier).FullName); }
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets, and unloads, a domain of its
        /// own.
        /// </summary>
        public void Dispose() { AppDomain.Unload(domain); }

        [Fact]
        public void TheNotificationIsMailedWithAScreenshotOverTls()
        {
            using (var server = new Server("lab@mail.test", "secret"))
            {
                Size screen = notifier.Email(server.Port, "secret");
                // Email sends in the background, so the test waits for the server to receive.
                Pictures.WaitFor(() => server.Received.Length == 1);
                Mail mail = server.Received[0];
                Assert.Equal("lab@mail.test", mail.User);
                Assert.Equal(new[] { "user@mail.test" }, mail.To);
                Assert.Contains("Subject: Run complete", mail.Data);
                Assert.Contains("<b>Section 12</b>", mail.Data);
                // The attachment body starts after the blank line that ends its MIME headers. Its
                // base64 runs to the next blank line.
                string attachment = mail.Data.Substring(mail.Data.IndexOf("filename=Screenshot.jpg"));
                attachment = attachment.Substring(attachment.IndexOf("\r\n\r\n") + 4);
                attachment = attachment.Substring(0, attachment.IndexOf("\r\n\r\n"));
                using (var screenshot = Image.FromStream(new MemoryStream(Convert.FromBase64String(attachment))))
                    Assert.Equal(screen, screenshot.Size);
            }
        }

        [Fact]
        public void ARefusedSendIsReportedAndTheNextNotificationGoesOut()
        {
            using (var server = new Server("lab@mail.test", "secret"))
            {
                notifier.Email(server.Port, "wrong");
                Pictures.WaitFor(() => server.Refused == 1);
                Pictures.WaitFor(() => notifier.Output.Contains("Error sending email"));
                // Sends again on each poll until the server has accepted one mail. This shows a
                // notification after a refusal still goes out.
                Pictures.WaitFor(() => { notifier.Email(server.Port, "secret"); return server.Received.Length == 1; });
            }
        }
    }
}
