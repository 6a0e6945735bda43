namespace MelnoLia.DynamicForms.Abstractions;

/// <summary>
/// Sends the messages of the send-email handler. Supplied by the host.
/// </summary>
public interface IDynamicFormsEmailSender
{
    Task<FormDynamicEmailSendResult> SendAsync(FormDynamicEmailMessage message, CancellationToken cancellationToken);
}

/// <summary>A message to send; <see cref="HtmlBody"/> is plain text when <see cref="IsHtml"/> is false.</summary>
public sealed record FormDynamicEmailMessage(
    IReadOnlyList<string> To,
    string Subject,
    string HtmlBody,
    bool IsHtml,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc);

/// <summary>The sender's id for the sent message and an optional note for the audit trail.</summary>
public sealed record FormDynamicEmailSendResult(string? ProviderMessageId, string? Note = null);
