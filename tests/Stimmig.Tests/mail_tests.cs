/*
 * Starts a local SMTP server through a Python script and checks the site's mail setup end to end:
 * a refused settings request, the settings it keeps, a test mail, a sign-in link that arrives by
 * mail and is redeemed, and the mail server's refusal passed back to the caller. The helper blocks
 * until the script prints its port, and the test reads each received mail back by its number.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Stimmig.Tests;

public class mail_tests
{
    /// Debian's aiosmtpd through smtp_server.py: STARTTLS and a user's password first, then each mail
    /// it takes is a file in folder.
    sealed class smtp_server : IDisposable
    {
        /// <summary>
        /// The script gets this folder as its first argument, and Dispose deletes it with every
        /// mail in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("stimmig_mail_").FullName;
        readonly Process process;
        public readonly int port;

        /// <summary>
        /// here is filled in at the call site with this source file's path, so smtp_server.py is
        /// looked up next to the source and not next to the test assembly.
        /// </summary>
        public smtp_server(string user, string password, [CallerFilePath] string here = "")
        {
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                [Path.Combine(Path.GetDirectoryName(here)!, "smtp_server.py"), folder, user, password]) { RedirectStandardOutput = true })!;
            // The first line the script prints must be the port; no line at all throws here, and a
            // line that is not a number makes int.Parse throw.
            port = int.Parse(process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("smtp_server.py did not start"));
        }

        /// <summary>
        /// The test expects the first mail received as 1.txt and the second as 2.txt.
        /// </summary>
        public string mail(int number) => File.ReadAllText(Path.Combine(folder, number + ".txt"));

        public void Dispose()
        {
            // Killing and waiting first stops the script from writing into the folder while it is
            // deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task mail_goes_out_by_smtp_with_starttls_and_its_link_leads_to_the_kept_address_and_signs_in()
    {
        using var smtp = new smtp_server("chor", "mail-geheim");
        await using var server = await running_server.start();
        var admin = await account_tests.administration(server);
        // The settings name this variable instead of holding the password, so changing the
        // variable later changes what is sent.
        Environment.SetEnvironmentVariable("STIMMIG_TEST_MAIL_PASSWORD", "mail-geheim");
        Assert.Equal(400, (await Assert.ThrowsAsync<request_failed>(() => admin.set_mail(
            new mail_request("localhost", smtp.port, "chor", "$env:STIMMIG_TEST_MAIL_PASSWORD", "chor@example.ch", "chor.example.ch")))).status);
        await admin.set_mail(new mail_request("localhost", smtp.port, "chor", "$env:STIMMIG_TEST_MAIL_PASSWORD", "chor@example.ch", "https://chor.example.ch/"));
        var kept = (await admin.overview()).mail;
        // The trailing slash is dropped, only the variable's name is kept, and password_missing is
        // false because the variable is set.
        Assert.Equal(("https://chor.example.ch", "STIMMIG_TEST_MAIL_PASSWORD", false), (kept.public_url, kept.password_variable, kept.password_missing));
        Assert.Equal(new mail_outcome(null, null), await admin.try_mail(new email_request("probe@example.ch")));
        Assert.Contains("Subject: Test von Stimmig", smtp.mail(1));

        using var seat = new http_transport(server.address);
        var person = new account_requests(seat);
        Assert.Equal(new link_sent(true, null, false), await person.send_link(new email_request("sing@example.ch")));
        var (link, token, code) = running_server.link_in(smtp.mail(2));
        Assert.StartsWith("To: sing@example.ch", smtp.mail(2));
        // The link is built on the kept public address, and the token in it is what gets redeemed
        // below.
        Assert.Equal("https://chor.example.ch/#/anmelden/" + token, link);
        Assert.NotEmpty(code);
        await person.redeem(new token_request(token));
        Assert.Equal("sing@example.ch", (await new site_requests(seat).session()).user!.email);

        // The mail server's refusal of a wrong password comes back from the test mail.
        Environment.SetEnvironmentVariable("STIMMIG_TEST_MAIL_PASSWORD", "falsch");
        // The variable now holds a wrong password, and the test mail fails with 502.
        var failed = await Assert.ThrowsAsync<request_failed>(() => admin.try_mail(new email_request("probe@example.ch")));
        Assert.Equal(502, failed.status);
    }
}
