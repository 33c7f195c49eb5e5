// Stands in for the mail server the e-mail notification sends through: SMTP on 127.0.0.1 (a free port) with STARTTLS
// (a self-signed certificate made at start), AUTH PLAIN/LOGIN against one account, keeping each mail it accepts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SmtpServer
{
    public class Mail
    {
        public string User, From;
        public readonly List<string> To = new List<string>();
        /// <summary>The message as sent after DATA (headers, body, attachments), dot-stuffing undone.</summary>
        public string Data;
    }

    public sealed class Server : IDisposable
    {
        static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(SelfSigned);
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string user, password;
        readonly List<Mail> received = new List<Mail>();
        int refused;

        /// <summary>Listens at once on 127.0.0.1 (Port), taking mail from the one account given.</summary>
        public Server(string user, string password)
        {
            this.user = user;
            this.password = password;
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "SMTP" }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public Mail[] Received { get { lock (received) return received.ToArray(); } }
        /// <summary>Logins refused (wrong user or password).</summary>
        public int Refused => refused;

        public void Dispose() { listener.Stop(); }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true, Name = "SMTP session" }.Start();
                }
            }
            catch (SocketException) { }        // stopped
            catch (ObjectDisposedException) { }
        }

        void Session(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                Action<string> reply = line => { var b = Encoding.ASCII.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); stream.Flush(); };
                bool tls = false;
                string login = null;
                Mail mail = null;
                reply("220 127.0.0.1 SMTP stand-in ready");
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant(), arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                        switch (verb)
                        {
                            case "EHLO":
                                reply("250-127.0.0.1 greets " + arg);
                                reply(tls ? "250 AUTH PLAIN LOGIN" : "250 STARTTLS");
                                break;
                            case "HELO":
                                reply("250 127.0.0.1");
                                break;
                            case "STARTTLS":
                                reply("220 Ready to start TLS");
                                var ssl = new SslStream(stream, false);
                                // It accepts only TLS 1.0 to 1.2 and asks for no client
                                // certificate.
                                ssl.AuthenticateAsServer(certificate.Value, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);  // Mono's SmtpClient asks for TLS 1.0
                                stream = ssl;
                                reader = new StreamReader(stream, Encoding.ASCII);
                                tls = true;
                                break;
                            case "AUTH":
                                // AUTH works only after STARTTLS. Before it the reply is 530, and
                                // the attempt still counts in Refused.
                                login = !tls ? null : Login(arg, reader, reply);
                                if (login != null) reply("235 Authentication successful");
                                else { Interlocked.Increment(ref refused); reply(tls ? "535 Authentication credentials invalid" : "530 Must issue a STARTTLS command first"); }
                                break;
                            case "MAIL":
                                // Mail is accepted only in a logged-in session. It is kept in
                                // Received and is never relayed or delivered.
                                if (login == null) { reply("530 Authentication required"); break; }
                                mail = new Mail { User = login, From = Address(arg) };
                                reply("250 OK");
                                break;
                            case "RCPT":
                                if (mail == null) { reply("503 Need MAIL first"); break; }
                                mail.To.Add(Address(arg));
                                reply("250 OK");
                                break;
                            case "DATA":
                                if (mail == null || mail.To.Count == 0) { reply("503 Need RCPT first"); break; }
                                reply("354 End data with <CR><LF>.<CR><LF>");
                                var data = new StringBuilder();
                                for (string l; (l = reader.ReadLine()) != null && l != ".";)
                                    data.Append(l.StartsWith(".") ? l.Substring(1) : l).Append("\r\n");
                                mail.Data = data.ToString();
                                lock (received) received.Add(mail);
                                mail = null;
                                reply("250 OK: queued");
                                break;
                            case "RSET":
                                mail = null;
                                reply("250 OK");
                                break;
                            case "NOOP":
                                reply("250 OK");
                                break;
                            case "QUIT":
                                reply("221 Bye");
                                return;
                            default:
                                // VRFY, HELP and any other command not handled above get 502.
                                reply("502 Command not implemented");
                                break;
                        }
                    }
                }
                catch (IOException) { }            // the client went away
                catch (AuthenticationException) { }  // the client refused the certificate
            }
        }

        /// <summary>AUTH PLAIN [initial] or AUTH LOGIN: the user name when the account matches, else null.</summary>
        string Login(string arg, StreamReader reader, Action<string> reply)
        {
            string[] parts = arg.Split(' ');
            Func<string, string> ask = prompt => { reply("334 " + prompt); return Decode(reader.ReadLine()); };
            string u, p;
            switch (parts[0].ToUpperInvariant())
            {
                case "PLAIN":
                    string[] fields = (parts.Length > 1 ? Decode(parts[1]) : ask("")).Split('\0');
                    // AUTH PLAIN carries an authorization identity, a user and a password
                    // separated by NUL (RFC 4616). The identity in fields[0] is ignored.
                    if (fields.Length != 3) return null;
                    u = fields[1]; p = fields[2];
                    break;
                case "LOGIN":
                    u = parts.Length > 1 ? Decode(parts[1]) : ask(Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                    p = ask(Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                    break;
                default:
                    return null;
            }
            return u == user && p == password ? u : null;
        }

        static string Decode(string base64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? "")); }
            catch (FormatException) { return ""; }
        }

        static string Address(string arg)
        {
            int a = arg.IndexOf('<'), b = arg.IndexOf('>');
            return a >= 0 && b > a ? arg.Substring(a + 1, b - a - 1) : arg.Substring(arg.IndexOf(':') + 1).Trim();
        }

        /// <summary>A certificate for 127.0.0.1, signed by its own key, made with BouncyCastle.</summary>
        static X509Certificate2 SelfSigned()
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            var name = new X509Name("CN=127.0.0.1");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("smtp", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, "smtp".ToCharArray(), random);
                return new X509Certificate2(pfx.ToArray(), "smtp", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
