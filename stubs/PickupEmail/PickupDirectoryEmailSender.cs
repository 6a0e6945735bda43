// Stand-in for the host's mail service: instead of sending, each message is written as an .eml
// file into a pickup folder (System.Net.Mail's pickup-directory delivery), for trying the example.
using System.Net.Mail;
using MelnoLia.DynamicForms.Abstractions;

namespace MelnoLia.DynamicForms.Example.Mail;

/// <summary>
/// Writes each message into <c>pickupDirectory</c>; the id it gives back is the message's
/// Message-ID header, which the .eml file carries.
/// </summary>
public sealed class PickupDirectoryEmailSender(string pickupDirectory, string from) : IDynamicFormsEmailSender
{
    public async Task<FormDynamicEmailSendResult> SendAsync(FormDynamicEmailMessage message, CancellationToken cancellationToken)
    {
        var folder = Path.GetFullPath(pickupDirectory);
        Directory.CreateDirectory(folder);
        var id = $"<{Guid.NewGuid():N}@dynamicforms.example>";

        using var mail = new MailMessage { From = new MailAddress(from), Subject = message.Subject, Body = message.HtmlBody, IsBodyHtml = message.IsHtml };
        foreach (var to in message.To) mail.To.Add(to);
        foreach (var cc in message.Cc) mail.CC.Add(cc);
        foreach (var bcc in message.Bcc) mail.Bcc.Add(bcc);
        mail.Headers.Add("Message-ID", id);

        using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder };
        await client.SendMailAsync(mail, cancellationToken).ConfigureAwait(false);
        return new FormDynamicEmailSendResult(id, $"written to {pickupDirectory}");
    }
}
