// The client example: does the browser page's part for each job of the Stimmig client, and no more.
using Stimmig;

switch (args)
{
    case ["pieces", var server, .. var password]:
        // The library of a running server, read through site_requests over the HTTP transport,
        // signed in first as the administration when its password is given.
        using (var transport = new http_transport(new Uri(server)))
        {
            if (password is [var typed])
                await new account_requests(transport).login(new login_request(typed, false));
            var store = await remote_store.open(new site_requests(transport));
            foreach (var piece in (await store.read()).pieces)
                Console.WriteLine($"{piece.id}  {piece.title}");
        }
        return 0;
    case ["sign-in", var server, var email]:
        // The sign-in page: asks for the mail to an address, then takes the link or the code from it
        // as typed, and says who is signed in.
        using (var transport = new http_transport(new Uri(server)))
        {
            var account = new account_requests(transport);
            var sent = await account.send_link(new email_request(email));
            Console.WriteLine(sent.preview is { } preview ? $"Die Mail als Vorschau: {new Uri(new Uri(server), preview)}" : "Die Mail ist unterwegs.");
            Console.Write("Link oder Code: ");
            string typed = Console.ReadLine() ?? "";
            if (typed.Split("/#/anmelden/") is [_, var token])
                await account.redeem(new token_request(token.Trim()));
            else
                await account.login(new login_request(typed, false));
            Console.WriteLine($"Angemeldet: {(await new site_requests(transport).session()).user?.email}");
        }
        return 0;
    default:
        Console.Error.WriteLine("""
            usage: dotnet run --project 001_Stimmig/example -- JOB ...
              pieces SERVER [ADMIN_PASSWORD]  the pieces of a running server's library (SERVER like http://127.0.0.1:5080)
              sign-in SERVER EMAIL            signs a person in with the link or code mailed to EMAIL
            """);
        return 2;
}
