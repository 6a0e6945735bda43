/*
 * Sends one email per action run through an email sender resolved from the service provider at
 * call time. ExecuteAsync checks the sender and config and builds recipients from the To list plus
 * an optional interpolated ToTemplate. It interpolates subject, body, Cc and Bcc from submission
 * values and hands the message to the sender. Each problem before sending returns a failed result
 * with an error code, and exceptions from the send are logged and returned as failures.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Handlers.Configuration;

namespace MelnoLia.DynamicForms.Handlers;

/// <summary>
/// MelnoLia-owned handler: dispatches a transactional email via the
/// host-supplied <see cref="IDynamicFormsEmailSender"/>.
///
/// <para>
/// Dispatch never throws into the caller. Failed
/// dispatches return <see cref="FormActionResult.Failed"/>.
/// </para>
/// </summary>
[FormActionHandler("send-email")]
public sealed class SendEmailHandler : IFormActionHandler
{
    /// <summary>
    /// Kept as a provider so the handler can be built even when the host registers no sender.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<SendEmailHandler> _logger;

    public SendEmailHandler(
        IServiceProvider services,
        ILogger<SendEmailHandler> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task<FormActionResult> ExecuteAsync(
        FormActionExecutionContext context,
        CancellationToken cancellationToken)
    {
        // GetService returns null instead of throwing when nothing is registered, which becomes a
        // handler-not-configured failure.
        var sender = _services.GetService<IDynamicFormsEmailSender>();
        if (sender is null)
        {
            return FormActionResult.Failed(
                "No IDynamicFormsEmailSender is registered with the host.",
                errorCode: "handler-not-configured");
        }

        var config = HandlerSupport.DeserialiseConfig<SendEmailConfig>(context.Action.ConfigJson);
        if (config is null)
        {
            return FormActionResult.Failed(
                "SendEmailConfig is required (To, Subject, Body).",
                errorCode: "missing-config");
        }

        var values = context.Submission.Values;
        // Copied into a mutable list so the template recipient can be appended: To with two
        // entries plus a ToTemplate that resolves gives three recipients.
        var to = new List<string>(HandlerSupport.InterpolateAll(config.To, values));
        if (!string.IsNullOrWhiteSpace(config.ToTemplate))
        {
            var interpolated = HandlerSupport.Interpolate(config.ToTemplate, values);
            // A template that resolves to blank is dropped, so only a list that ends up empty is
            // an error.
            if (!string.IsNullOrWhiteSpace(interpolated))
            {
                to.Add(interpolated);
            }
        }

        if (to.Count == 0)
        {
            return FormActionResult.Failed(
                "SendEmailConfig produced no recipients (To/ToTemplate evaluated empty).",
                errorCode: "invalid-config");
        }

        var subject = HandlerSupport.Interpolate(config.Subject, values);
        var body = HandlerSupport.Interpolate(config.Body, values);

        // Subject and Body must both be non-blank after interpolation; Cc and Bcc may be empty.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body))
        {
            return FormActionResult.Failed(
                "SendEmailConfig produced an empty Subject or Body after interpolation.",
                errorCode: "invalid-config");
        }

        // The body always goes into HtmlBody; IsHtml tells the sender how to treat it.
        var message = new FormDynamicEmailMessage(
            To: to,
            Subject: subject,
            HtmlBody: body,
            IsHtml: config.IsHtml,
            Cc: HandlerSupport.InterpolateAll(config.Cc, values),
            Bcc: HandlerSupport.InterpolateAll(config.Bcc, values));

        try
        {
            var sendResult = await sender.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // Output records the provider message id and the final To list; Cc and Bcc are left
            // out.
            var output = JsonSerializer.Serialize(new
            {
                providerMessageId = sendResult.ProviderMessageId,
                recipients = to,
            });
            return FormActionResult.Success(output, sendResult.Note ?? "email dispatched");
        }
        catch (Exception ex)
        {
            // The attempt number from the context tells repeated runs of the same submission apart
            // in the log.
            _logger.LogError(ex,
                "DynamicForms SendEmailHandler: provider threw on submission {SubmissionId} attempt {Attempt}.",
                context.Submission.Id, context.AttemptNumber);
            return FormActionResult.Failed(ex.Message, errorCode: ex.GetType().Name);
        }
    }
}
