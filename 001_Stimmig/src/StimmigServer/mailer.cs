/*
 * Sends HTML mails with the mail settings held by accounts. While none are set, it instead keeps
 * each mail as a preview page that can be fetched by id. send reads the settings once per call and
 * chooses between the two paths. The actual sending goes through the injected post delegate, and
 * by_smtp is one such delegate. link_mail builds an HTML body with a heading, text, a button link,
 * and an optional code and footer.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;

namespace StimmigServer;

// Sends the server's mails, or keeps them as previews while no mail server is set up.
internal sealed class mailer
{
    private readonly accounts people;
    private readonly Func<mail_settings, MailMessage, Task> post;
    private readonly Action<string> noted;
    /// <summary>
    /// Preview pages by id, shared across concurrent sends.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> previews = new();
    private const int most_previews = 200;

    public mailer(accounts people, Func<mail_settings, MailMessage, Task> post, Action<string> noted)
    {
        this.people = people;
        this.post = post;
        this.noted = noted;
    }

    public bool configured => people.mail != null;

    public string? preview(string id) => previews.TryGetValue(id, out var page) ? page : null;

    public static async Task by_smtp(mail_settings mail, MailMessage message)
    {
        // SSL is always switched on, and credentials are set only when a user name is given.
        using var client = new SmtpClient(mail.host, mail.port) { EnableSsl = true };
        if (mail.user.Length > 0)
        {
            client.Credentials = new NetworkCredential(mail.user, mail.secret);
        }
        await client.SendMailAsync(message);
    }

    // Sends a mail; without a mail server it keeps a preview (where allowed) and returns its address, otherwise null.
    public async Task<string?> send(string to, string subject, string html, bool may_preview)
    {
        var mail = people.mail;
        if (mail == null)
        {
            // A mail that may not be previewed throws when no mail server is set up.
            if (!may_preview)
            {
                throw new InvalidOperationException("No mail server is set up.");
            }
            var id = Guid.NewGuid().ToString("N");
            // Once more than 200 previews are kept, all of them are dropped before the next one is
            // stored, which bounds memory.
            if (previews.Count > most_previews)
            {
                previews.Clear();
            }
            // Subject and recipient are HTML-encoded, while html is inserted as given.
            previews[id] = $"<!doctype html><html lang=\"de\"><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(subject)}</title>"
                + $"<p><small>Testmodus: Diese Mail an {WebUtility.HtmlEncode(to)} wurde nicht verschickt, weil kein Mailversand eingerichtet ist.<br>Betreff: {WebUtility.HtmlEncode(subject)}</small></p><hr>{html}</html>";
            noted("Mail to " + to + " kept as a preview: /dev/mail/" + id);
            return "/dev/mail/" + id;
        }
        // Falls back to the login user as sender when no from address is set.
        using var message = new MailMessage(mail.from.Length > 0 ? mail.from : mail.user, to, subject, html) { IsBodyHtml = true };
        await post(mail, message);
        // null tells the caller that the mail went out rather than becoming a preview.
        return null;
    }

    public static string link_mail(string heading, string text, string link, string button, string footer, string? code = null)
    {
        // Every text parameter is HTML-encoded. The code paragraph appears only when code is not
        // null, and the footer only when it is non-empty.
        return string.Concat(
            "<div style=\"background:#fbf6ec;padding:28px 12px;font-family:system-ui,-apple-system,'Segoe UI',Roboto,sans-serif;color:#16363d\"><div style=\"max-width:480px;margin:auto;background:#fffdf8;border:1px solid #e7dcc9;border-top:5px solid #1b6670;border-radius:16px;padding:26px 28px\"><p style=\"margin:0 0 18px;font-size:13px;font-weight:700;letter-spacing:.12em;text-transform:uppercase;color:#b9744a\">&#9834; Stimmig</p><h2 style=\"margin:0 0 12px;font-size:22px;color:#1b6670\">",
            WebUtility.HtmlEncode(heading),
            "</h2><p style=\"margin:0;font-size:16px;line-height:1.5\">",
            WebUtility.HtmlEncode(text),
            "</p>",
            $"<p style=\"margin:26px 0\"><a href=\"{WebUtility.HtmlEncode(link)}\" style=\"display:inline-block;background:#1b6670;color:#ffffff;padding:13px 24px;border-radius:999px;text-decoration:none;font-weight:700;font-size:16px\">{WebUtility.HtmlEncode(button)}</a></p>",
            code == null ? "" : "<p style=\"margin:0 0 8px;font-size:15px;line-height:1.5\">Liest du diese Mail auf einem anderen Gerät? Dann tippe dort diesen Code ins Passwortfeld. Er gilt 5 Minuten:</p><p style=\"margin:0 0 24px;font-family:Consolas,Menlo,monospace;font-size:28px;font-weight:700;letter-spacing:.08em;color:#1b6670\">" + WebUtility.HtmlEncode(code) + "</p>",
            footer.Length == 0 ? "" : "<p style=\"margin:0;padding-top:14px;border-top:1px solid #e7dcc9;color:#5d7a7f;font-size:13px;line-height:1.5\">" + WebUtility.HtmlEncode(footer) + "</p>",
            "</div></div>");
    }
}
