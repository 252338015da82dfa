namespace StimmigServer;

using Stimmig;

/// <summary>
/// The routes for takes shared under a piece. Only who may see the piece lists, hears or shares them.
/// </summary>
sealed class shared_site(content_library pieces, shared_takes takes, accounts people, caller asking) : shared_api, asked_first
{
    private readonly content_library pieces = pieces;
    private readonly shared_takes takes = takes;
    private readonly accounts people = people;
    private readonly caller asking = asking;

    /// <summary>Anything somebody cannot see reads as missing rather than as forbidden.</summary>
    private const string missing = "Das Stück gibt es nicht.";

    /// <summary>Answered when a take is missing or was shared by somebody else.</summary>
    public const string not_shared = "Diese Aufnahme gibt es nicht, oder jemand anderes hat sie geteilt.";

    private bool admin => asking.role == "admin";

    private person_account? person => asking.role == "user" ? people.find(asking.user) : null;

    private void signed_in()
    {
        if (asking.role is null) throw new request_failed(401, "Bitte zuerst anmelden.");
    }

    private void seeing(string piece)
    {
        signed_in();
        // A piece the caller may not see is answered like one that does not exist.
        if (pieces.rights_to(piece, people.access_of(admin, person?.id))?.see != true)
            throw new request_failed(404, missing);
    }

    public Task<List<shared_take>> shared(string piece)
    {
        seeing(piece);
        return Task.FromResult(takes.list(piece));
    }

    public Task<stored_file?> shared_sound(string piece, string id)
    {
        seeing(piece);
        return Task.FromResult<stored_file?>(takes.sound(piece, id));
    }

    /// <summary>Only a person who came in with their address shares, and the Verwaltung.</summary>
    private void sharing(string piece)
    {
        signed_in();
        // Guests are refused here, since they have no person record; the administration passes.
        if (!admin && person is null)
            throw new request_failed(403, "Zum Teilen bitte mit der E-Mail-Adresse anmelden.");
        seeing(piece);
    }

    public void before_body(string route, string[] placed)
    {
        // Only a body the host sends as it is may be passed here; one that is decoded is checked by
        // whoever decodes it.
        if (route != nameof(share))
            throw new InvalidOperationException($"{route} has a body that is sent as it is, and nothing says who may send it");
        // placed[0] is the piece, and this is the same check share makes again.
        sharing(placed[0]);
    }

    public Task<shared_take> share(string piece, TypedArrays.Uint8Array content)
    {
        sharing(piece);
        (json_value note, byte[] audio)? parts = shared_takes.taken_apart(site.bytes_of(content));
        shared_take? taken = parts is { } given
            ? takes.add(piece, given.note, given.audio,
                owner: person?.id ?? asking.user ?? "admin", owner_name: person?.called ?? asking.name ?? "Verwaltung",
                id: null)
            : null;
        return taken is not null
            ? Task.FromResult(taken)
            : throw new request_failed(400, "Die Aufnahme liess sich nicht ablegen.");
    }

    public Task unshare(string piece, string id)
    {
        signed_in();
        // Only a person's own id is passed, so a guest can never withdraw a take.
        return takes.remove(piece, id, person?.id, admin)
            ? Task.CompletedTask : throw new request_failed(404, not_shared);
    }
}
