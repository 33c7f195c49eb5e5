/*
 * Captures the primary screen and mails it as an attachment over SMTP, taking sender, recipient,
 * server, subject, body and password from an EmailCredentials object. Email stores the credentials
 * in a field and starts a new BackgroundWorker whose DoWork runs SendEmail, so capture and sending
 * happen off the caller's thread. SendEmail attaches the screenshot through AddImageToEmail, which
 * turns the bitmap into an in-memory stream, then sends synchronously. Failures surface only in
 * the completion handler.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Net.Mail;
using System.Net;
using System.ComponentModel;
using MiteRex;

namespace MiteRex
{
    // This class allows the functionality where the software will send
    // an email containing a screenshot of 
    // the LORRIFEN software after a run is complete

    public class EmailNotification
    {
        private string htmlString;

        /// <summary>
        /// The parameterless constructor leaves the strings null and Port 0, so every field
        /// SendEmail reads must be set before Email is called, or building the message or sending
        /// it will throw on the worker thread.
        /// </summary>
        public class EmailCredentials
        {
            public string FromEmail;
            public string ToEmail;

            public int Port;
            public string Host;
            public string HREM;
            public string Subject;
            public string Body;
            public string PW;
            
            public EmailCredentials(string FromEmail, string ToEmail, int Port, string Host, string HREM, string Subject, string Body, string PW)
            {
                this.FromEmail = FromEmail;
                this.ToEmail = ToEmail;
                this.Port = Port;
                this.Host = Host;
                this.HREM = HREM;
                this.Subject = Subject;
                this.Body = Body;
                this.PW = PW;
            }
            public EmailCredentials() { }

               
        }       
        /// <summary>
        /// Written by Email just before the worker starts and read by SendEmail on the worker
        /// thread; SendEmail called directly uses whatever was stored last.
        /// </summary>
        EmailCredentials _EmailCredentials;
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Only the primary screen is captured; its bounds may start at a nonzero X or Y on
        /// multi-monitor layouts, so the copy reads from that origin and writes at 0,0 of the
        /// bitmap. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        public Bitmap GrabScreenshot()
        {
            Bitmap printscreen = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(printscreen))
            {
                graphics.CopyFromScreen(Screen.PrimaryScreen.Bounds.X, Screen.PrimaryScreen.Bounds.Y, 0, 0, Screen.PrimaryScreen.Bounds.Size, CopyPixelOperation.SourceCopy);
            }

            return printscreen;
        }

        /// <summary>
        /// If a previous send is still running, the new request is dropped without notice rather
        /// than queued. A new worker is built each time so each handler is attached once per run;
        /// reusing the old worker would attach them again and send duplicates.
        /// </summary>
        public void Email(EmailCredentials emailCredentials)
        {
            bool BackgroundWorkEnabled = false;
            if (BackgroundWorkEnabled == false)
            {
                if (!backgroundWorker.IsBusy)
                {
                    // Must be stored before RunWorkerAsync, because SendEmail reads this field
                    // rather than taking a parameter.
                    _EmailCredentials = emailCredentials;
                    backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += BackgroundWorker_DoWork;
                    backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
                    backgroundWorker.RunWorkerAsync();
                }
            }
            else
            {
                _EmailCredentials = emailCredentials;
                SendEmail();
            }
        }
        /// <summary>
        /// The bitmap can be disposed at the end of the using block because the stream holds its
        /// own byte copy of the encoded image; the attachment, and with it the stream, is disposed
        /// along with the message.
        /// </summary>
        void AddImageToEmail(MailMessage mail)
        {
            using (Bitmap screenshot = GrabScreenshot())
            {
                Stream stream = GetBitmapImageStream(screenshot);
                mail.Attachments.Add(new Attachment(stream, "Screenshot.jpg"));
            }
        }
        
        private static Stream GetImageStream(Image image)
        {
            ImageConverter converter = new System.Drawing.ImageConverter();
            byte[] imageBytes = (byte[])converter.ConvertTo(image, typeof(byte[]));
            return new System.IO.MemoryStream(imageBytes);

        }
        /// <summary>
        /// ImageConverter encodes the bitmap to a byte array, and the MemoryStream starts at
        /// position 0, so the attachment reads from the start without a seek.
        /// </summary>
        Stream GetBitmapImageStream(Bitmap bitmap)
        {
            ImageConverter converter = new System.Drawing.ImageConverter();
            byte[] imageBytes = (byte[])converter.ConvertTo(bitmap, typeof(byte[]));
            return new System.IO.MemoryStream(imageBytes);
           
        }
        public void SendEmail()
        {

             string FromEmail = "notify@mail.example";
             string ToEmail = "notify@mail.example";
             string HREM = "<PASSWORD>";
            bool UsingOutlook = false;
            if (UsingOutlook)
            {
                MailMessage mail = new MailMessage();
                SmtpClient SmtpServer = new SmtpClient();
              
                AddImageToEmail(mail);
                mail.From = new MailAddress(FromEmail);
                mail.To.Add(new MailAddress(ToEmail));

                mail.Subject = "Test";
                mail.IsBodyHtml = true;
                mail.Body = "";

                SmtpServer.Port = 587;
                SmtpServer.Host = "smtp-mail.outlook.com";
                SmtpServer.EnableSsl = true;
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new NetworkCredential(FromEmail, HREM);
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                SmtpServer.Send(mail);
            }

            else
            using (MailMessage mail = new MailMessage())
            using (SmtpClient SmtpServer = new SmtpClient())
            {

                // Send blocks until the server accepts the message or fails; any exception escapes
                // to DoWork, where BackgroundWorker hands it to the completion handler as e.Error.
                // TLS is always requested, and the body is always treated as HTML.
                AddImageToEmail(mail);
                mail.From = new MailAddress(_EmailCredentials.FromEmail);
                mail.To.Add(new MailAddress(_EmailCredentials.ToEmail));
                mail.Subject = _EmailCredentials.Subject;
                mail.IsBodyHtml = true;
                mail.Body = _EmailCredentials.Body;

                SmtpServer.Port = _EmailCredentials.Port;
                SmtpServer.Host = _EmailCredentials.Host;
                SmtpServer.EnableSsl = true;
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new NetworkCredential(_EmailCredentials.FromEmail, _EmailCredentials.PW);
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                SmtpServer.Send(mail);

            }
        }
          private  void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SendEmail();
        }
        /// <summary>
        /// Success is silent, and a failure is only written to the console, with no retry.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                System.Console.WriteLine("Error sending email: " + e.Error.Message);
        }
    }
}
