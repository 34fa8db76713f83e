/*
 * Each Send call starts its own aiosmtpd relay on a free loopback port, runs SendMail against it,
 * and hands back two things: what SendMail wrote to standard error and the message files the relay
 * stored. Standard error is swapped only around the call and restored in finally, before the relay
 * is killed. The certificate test skips the network and calls the validation callback directly,
 * setting the static mailServerCert field between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using libOfcNotifySmtpClient;
using Xunit;

namespace tests
{
// One class: SendMail keeps static state and the tests redirect Console.Error.
public class OfcNotifySmtpClientTests
{
    // Sends through a fresh aiosmtpd relay; returns the log and the mails that the relay accepted.
    private static string Send(string sendTo, string attachment, string encoding, int enableSsl, out string[] mails)
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Binding to port 0 lets the system choose a free port, which is released again so the
        // relay can bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var relay = Process.Start(new ProcessStartInfo("aiosmtpd", "-n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + dir) { UseShellExecute = false });
        var log = new StringWriter();
        var stderr = Console.Error;
        try
        {
            // Waits up to about ten seconds (100 tries of 100 ms); if the relay never answers,
            // SendMail still runs and the assertions fail.
            for (int i = 0; i < 100 && !Accepts(port); i++) Thread.Sleep(100);
            // Redirected only now, so the log holds nothing but SendMail's own output.
            Console.SetError(log);
            OfcNotifySmtpClient.SendMail("127.0.0.1", port, "user", "secret", "Alert", "ofc@example.com", sendTo, "Virus found", attachment, encoding, enableSsl, "");
        }
        finally
        {
            Console.SetError(stderr);
            relay.Kill();
        }
        // The Mailbox handler writes each accepted message as a file under dir/new; a missing
        // folder means no mail was accepted.
        mails = Directory.Exists(dir + "/new") ? Directory.GetFiles(dir + "/new").Select(File.ReadAllText).ToArray() : new string[0];
        return log.ToString();
    }

    private static bool Accepts(int port)
    {
        try
        {
            // A completed connect means the relay is listening; a refused connect throws
            // SocketException.
            new TcpClient("127.0.0.1", port).Close();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public void SendsOneMailToAllRecipientsWithAttachment()
    {
        var attachment = Path.Combine(Path.GetTempPath(), "report.txt");
        File.WriteAllText(attachment, "scan report");
        // The empty entry between the two semicolons must be skipped, and both addresses must
        // arrive in one message.
        var log = Send("a@example.com;;b@example.com", attachment, "utf-8", 0, out var mails);
        Assert.Contains("Email sent successfully", log);
        var mail = Assert.Single(mails);
        Assert.Contains("X-RcptTo: a@example.com, b@example.com", mail);
        Assert.Contains("Subject: Alert", mail);
        Assert.Contains("filename=report.txt", mail);
    }

    [Theory]
    [InlineData("iso-2022-jp", "charset=iso-2022-jp")]
    [InlineData("ISO-2022-JP", "charset=iso-2022-jp")]
    [InlineData("utf-8", "charset=utf-8")]
    public void EncodingPicksTheCharset(string encoding, string charset)
    {
        // The second case expects the encoding name to match regardless of case and to be written
        // in lowercase.
        Send("a@example.com", null, encoding, 0, out var mails);
        Assert.Contains(charset, Assert.Single(mails));
    }

    [Fact]
    public void FailuresAreLoggedNotThrown()
    {
        // Blanks and separators alone give no address, and enableSsl 1 against this plain relay
        // makes the send fail; both are logged rather than thrown.
        Assert.Contains("sendTo contains no email address", Send(" ;; ", null, "utf-8", 0, out var mails));
        Assert.Empty(mails);
        Assert.Contains("Failed to send email", Send("a@example.com", null, "utf-8", 1, out mails));
        Assert.Empty(mails);
    }

    [Fact]
    public void PinnedCertificateMustEqualTheFile()
    {
        var first = new X509Certificate2("first.der");
        var chainErrors = SslPolicyErrors.RemoteCertificateChainErrors;
        // With a readable file, only an equal certificate passes, even with chain errors; an
        // unreadable file fails, and an empty path leaves the policy errors to decide.
        OfcNotifySmtpClient.mailServerCert = "first.der";
        Assert.True(OfcNotifySmtpClient.ServerCertificateValidation(null, first, null, chainErrors));
        Assert.False(OfcNotifySmtpClient.ServerCertificateValidation(null, new X509Certificate2("second.der"), null, SslPolicyErrors.None));
        OfcNotifySmtpClient.mailServerCert = "missing.der";
        Assert.False(OfcNotifySmtpClient.ServerCertificateValidation(null, first, null, SslPolicyErrors.None));
        OfcNotifySmtpClient.mailServerCert = "";
        Assert.True(OfcNotifySmtpClient.ServerCertificateValidation(null, first, null, SslPolicyErrors.None));
        Assert.False(OfcNotifySmtpClient.ServerCertificateValidation(null, first, null, chainErrors));
    }
}
}
