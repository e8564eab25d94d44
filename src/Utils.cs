using System;
using System.Net.Mail;
using System.Text;

namespace LipsyncBuilder
{
  /// <summary>
  /// Mails errors to the address in the settings.
  /// </summary>
  public static class Utils
  {
    /// <summary>
    /// Sends the collected errors when there are any, then clears them.
    /// </summary>
    public static void EmailErrors(Settings settings, StringBuilder errors)
    {
      if (null == errors || 0 == errors.Length)
      {
        return;
      }

      SendEmail(settings, errors.ToString());
      errors.Clear();
    }

    /// <summary>
    /// Sends one mail over SMTP. A mail that can't be sent is written to the console instead.
    /// </summary>
    public static void SendEmail(Settings settings, string body)
    {
      try
      {
        using (SmtpClient client = new SmtpClient(settings.SmtpServer, settings.SmtpPort))
        using (MailMessage message = new MailMessage(settings.EmailFrom, settings.EmailTo, "[Lipsync Builder] Errors", body))
        {
          client.Send(message);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Failed to send e-mail: " + ex.Message + Environment.NewLine + body);
      }
    }
  }
}
