using libOfcNotifySmtpClient;

namespace example
{
public static class Program
{
    // Arguments in SendMail's own order; an empty attachment means none.
    public static void Main(string[] args)
    {
        OfcNotifySmtpClient.SendMail(args[0], int.Parse(args[1]), args[2], args[3], args[4], args[5], args[6], args[7],
            args[8] == "" ? null : args[8], args[9], int.Parse(args[10]), args[11]);
    }
}
}
