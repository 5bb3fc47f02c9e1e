using System.Net;
using System.Net.Mail;

namespace ZaltaVex;

/// <summary>Members of newer .NET that the code calls and .NET Framework 4.8 lacks.</summary>
static class Net48
{
    extension(MailAddress)
    {
        public static bool TryCreate(string address, out MailAddress? result)
        {
            try { result = new MailAddress(address); return true; }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { result = null; return false; }
        }
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}
