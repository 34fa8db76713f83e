/*
 * Sends one email over SMTP and, when a certificate file is given, accepts the server only if its
 * certificate exactly matches that file. SendMail builds the message and stores the file path in
 * the shared static field. It then installs ServerCertificateValidation as the process-wide
 * callback, sends, and restores the earlier callback. The callback reads the field during the TLS
 * handshake, so the field must be set before Send. Failures are logged, not thrown, so callers
 * cannot tell a failed send from a sent one.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Authentication;
using libLogClient4Net;
using System.IO;
using System.Runtime.CompilerServices;

namespace libOfcNotifySmtpClient
{
public static class OfcNotifySmtpClient
{
	/// <summary>
	/// Static so the validation callback can read it. Sends are serialized, so each send is
	/// checked against its own file.
	/// </summary>
	public static string mailServerCert;
    /// <summary>
    /// On a static method, Synchronized locks on the type, so two sends cannot overwrite each
    /// other's certificate path or callback in mid-handshake.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void SendMail(string mailServer, int mailPort, string esmtpName, string esmtpPwd, string subject, string sendFrom, string sendTo, string body, string attachment, string encoding, int enableSsl, string serverCert)
    {
        try
        {
            // A port of zero or less leaves the client on its default port.
            SmtpClient smtpClient = mailPort > 0 ? new SmtpClient(mailServer, mailPort) : new SmtpClient(mailServer);
            
            var sendFromAddress = new MailAddress(sendFrom);
            var sendToAddresses = sendTo.Split(",;".ToCharArray())
                .Select(addr => addr.Trim())
                .Where(addr => addr.Any())
                .Select(addr => new MailAddress(addr));
            if (!sendToAddresses.Any())
            {
                throw new FormatException("sendTo contains no email address");
            }

            MailMessage mailMessage = new MailMessage()
            {
                From = sendFromAddress
            };
            foreach (var mailAddress in sendToAddresses)
            {
                mailMessage.To.Add(mailAddress);
            }
            mailMessage.Body = body;
            // "iso-2022-jp" in any case selects that encoding. Any other value falls back to UTF-8.
            encoding = encoding.ToLowerInvariant();
            mailMessage.BodyEncoding = encoding.Equals("iso-2022-jp") ? Encoding.GetEncoding("iso-2022-jp") : Encoding.UTF8;
            mailMessage.Subject = subject;
            mailMessage.SubjectEncoding = encoding.Equals("iso-2022-jp") ? Encoding.GetEncoding("iso-2022-jp") : Encoding.UTF8;
            if (attachment != null) mailMessage.Attachments.Add(new Attachment(attachment));
            // Any nonzero value turns on TLS, and zero sends in plain text.
            smtpClient.EnableSsl = Convert.ToBoolean(enableSsl);
            mailServerCert = serverCert;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The protocol setting is process-wide and stays. The callback is process-wide too, so the
            // one it replaces is put back after the send.
            var previousCallback = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ServerCertificateValidation);
            smtpClient.Credentials = new NetworkCredential(esmtpName, esmtpPwd);
            try
            {
                smtpClient.Send(mailMessage);
            }
            finally
            {
                // This runs even when Send throws, so the shared callback never stays pointed at
                // this class after the call.
                ServicePointManager.ServerCertificateValidationCallback = previousCallback;
                mailMessage.Dispose();
                smtpClient.Dispose();
            }
	        OfcDbg.DLOGEX(5, "-OfcNotifySmtpClient-", OfcDbg.GetCallerInfo(), "Email sent successfully");            
        }
        catch (Exception e)
        {
        	OfcDbg.DLOGEX(5, "-OfcNotifySmtpClient-", OfcDbg.GetCallerInfo(), "Failed to send email: " + e.ToString());
        }
    }

    public static bool ServerCertificateValidation(object sender, X509Certificate responseCertificate,
      X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // With no pinned file, acceptance falls back to the ordinary chain and name checks
        // reported in sslPolicyErrors.
        if (string.IsNullOrEmpty(mailServerCert))
        {
            OfcDbg.DLOGEX(5, "-OfcNotifySmtpClient-", OfcDbg.GetCallerInfo(),
                "No certificate is provided for pinning. Using default certificate validation.");
            return (sslPolicyErrors == SslPolicyErrors.None);
        }

        if (!File.Exists(mailServerCert))
        {
            OfcDbg.DLOGEX(5, "-OfcNotifySmtpClient-", OfcDbg.GetCallerInfo(),
                "Certificate path specified but file not found.");
            return (false);
        }

        // The file is read on every handshake, so a replaced file takes effect on the next send.
        var cert = new X509Certificate2(mailServerCert);

        // The full raw certificate bytes are compared as hex strings. sslPolicyErrors is not
        // consulted on this path, so a matching certificate is accepted even if its chain would
        // fail.
        var match = cert.GetRawCertDataString().Equals(responseCertificate.GetRawCertDataString());

        OfcDbg.DLOGEX(5, "-OfcNotifySmtpClient-", OfcDbg.GetCallerInfo(), "Certificate pinning " + (match? "passed":"failed"));
        return (match);
    }
}
}
