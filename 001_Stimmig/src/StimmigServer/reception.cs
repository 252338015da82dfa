namespace StimmigServer;

/// <summary>German replies when a call doesn't fit the state of things.</summary>
static class reception
{
    /// <summary>
    /// These strings are shown as they are, so keep new entries short and German.
    /// </summary>
    public const string sign_in_first = "Bitte zuerst anmelden.";
    public const string not_waiting = "Diesen Eintrag hat die Warteliste nicht.";
    public const string not_kept = "Das lässt sich nicht merken.";
    public const string no_group = "Die Gruppe gibt es nicht.";
    public const string no_person = "Die Person gibt es nicht.";
}
