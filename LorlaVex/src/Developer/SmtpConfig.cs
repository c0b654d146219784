/*
 * Holds the values one SMTP send needs (recipient, sender, display name, password, server and
 * port) as readonly fields that only the constructor assigns.
 */
namespace LorlaVex.Developer
{
    public struct SmtpConfig
    {
        public SmtpConfig(string toAddress, string fromAddress,
            string displayName, string password, string server, int port)
        {
            ToAddress = toAddress; FromAddress = fromAddress;
            DisplayName = displayName; Password = password;
            SmtpServer = server; Port = port;
        }

        public readonly string ToAddress;
        public readonly string FromAddress;
        public readonly string DisplayName;
        public readonly string Password;
        public readonly string SmtpServer;
        public readonly int Port;
    }
}
