/*
 * Sends one message, with optional attachments, through an SMTP account, for the weekly mail
 * backup. Every failure comes back as a plain sentence rather than an exception, so the caller can
 * stamp it and show it; success is the empty string.
 */
using System.Net;
using System.Net.Mail;

namespace Renvivo.Licensing.Client;

public static class MailSender
{
    /// <summary>The mail server and who the message is from.</summary>
    public sealed record Account(string Host, int Port, bool Ssl, string User, string Password, string From);

    public sealed record Message(string To, string Subject, string Body, IReadOnlyList<string>? Attachments);

    /// <summary>"" when the server accepted the message, otherwise the reason it did not go.</summary>
    public static string Send(Account account, Message message, int timeoutMs)
    {
        try
        {
            using var mail = new MailMessage(
                string.IsNullOrWhiteSpace(account.From) ? account.User : account.From,
                message.To, message.Subject, message.Body);
            foreach (var file in message.Attachments ?? Array.Empty<string>())
                mail.Attachments.Add(new Attachment(file));

            using var smtp = new SmtpClient(account.Host, account.Port)
            {
                EnableSsl = account.Ssl,
                Timeout = timeoutMs,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Credentials = string.IsNullOrEmpty(account.User) ? null : new NetworkCredential(account.User, account.Password),
            };
            smtp.Send(mail);
            return "";
        }
        catch (Exception ex)
        {
            return "The backup email could not be sent: " + ex.GetBaseException().Message;
        }
    }
}
