namespace StimmigServer;

/// A singers' group: its id, name, password and guest token.
sealed class group_account
{
    public string? guest_token;
    public string id = "";
    public string name = "";
    public string password = "";
}

/// A request to join a group, waiting for someone who runs the group to answer it.
sealed class waiting_guest
{
    public DateTimeOffset asked;
    public string id = "";
    public string group = "";
    public string name = "";
    public string email = "";
}

/// A person's account and settings.
sealed class person_account
{
    public DateTimeOffset created;
    public DateTimeOffset? last_login;
    public bool live;
    public bool metronome;
    public bool tint;
    public bool tune;

    /// The name to greet them by; with no name set, the part of the address before the @.
    public string called => name.Length > 0 ? name : email.Split('@')[0];

    public string id = "";
    public string email = "";
    public string name = "";
    /// <summary>
    /// Lists and maps start empty rather than null, so a fresh account can be read without checks.
    /// </summary>
    public List<string> groups = [];
    public List<string> admin_of = [];
    public string stamp = "";
    public string voice = "";
    /// <summary>
    /// A fresh account has these four switched on and five rounds. The boolean fields above start
    /// off.
    /// </summary>
    public bool count_in = true;
    public bool cursor = true;
    public bool glow = true;
    public bool syllable = true;
    public int rounds = 5;
    public string venue = "none";
    public List<string> hidden_shared = [];
    public Dictionary<string, string> parts = [];
    public Dictionary<string, string> places = [];
    public Dictionary<string, string> marks = [];
    public Dictionary<string, string> tours = [];
}

/// A sign-in link sent by mail, kept by its hash, with an optional code to type instead.
sealed class sent_link
{
    public DateTimeOffset expires;
    public DateTimeOffset code_expires;
    public string hash = "";
    public string email = "";
    public string code = "";
}

/// The mail settings: the server to send through and the sender.
sealed class mail_settings
{
    /// The password, or the environment variable it names after an `$env:` prefix — empty when that
    /// variable is unset.
    public string? secret
    {
        get
        {
            // Without the prefix, the password is used as written.
            var variable = variable_of(password);
            // A named variable that isn't set gives an empty string, not the literal text.
            return variable is null ? password : Environment.GetEnvironmentVariable(variable) ?? "";
        }
    }

    /// <summary>
    /// The prefix matches in any case and needs a name after it. "$env:" alone is kept as a literal
    /// password, and "$ENV: MAIL_PW " names MAIL_PW.
    /// </summary>
    public static string? variable_of(string password) =>
        password.StartsWith("$env:", StringComparison.OrdinalIgnoreCase) && password.Length > 5 ? password[5..].Trim() : null;

    public string host = "";
    public int port = 587;
    public string user = "";
    public string password = "";
    public string from = "";
    /// The origin the sign-in link leads to.
    public string public_url = "";
}
