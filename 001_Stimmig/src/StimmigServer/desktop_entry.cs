/**
A page shown in the desktop browser window. Carries the page's session `token`, the server's
`host`, the person behind the session, and an optional callback that opens a URL.
*/
namespace StimmigServer;
using System;

/// <summary>
/// `who` is a function, so the person is looked up each time it is called rather than fixed at
/// creation.
/// </summary>
internal sealed record desktop_entry(string token, string host, Func<desktop_person> who, Action<string>? open = null);
