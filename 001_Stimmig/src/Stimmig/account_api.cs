namespace Stimmig;

/// <summary>
/// Everything about people: who signs in, who is waiting, and the accounts
/// the administrator keeps.
/// </summary>
interface account_api
{
    /// <summary>
    /// The name and password, checked; who is signed in when it works.
    /// </summary>
    [route("POST", "/api/login")]
    System.Threading.Tasks.Task<signed_in> login(login_request asked);

    /// <summary>
    /// Guest sign-in takes the same token_request as redeem and answers like login, with who is
    /// signed in.
    /// </summary>
    [route("POST", "/api/login/guest")]
    System.Threading.Tasks.Task<signed_in> login_guest(token_request asked);

    /// <summary>
    /// Sends no body and gets back nothing beyond completion.
    /// </summary>
    [route("POST", "/api/logout")]
    System.Threading.Tasks.Task logout();

    /// <summary>
    /// A one-off sign-in link on its way, when the address is known.
    /// </summary>
    [route("POST", "/api/login/email")]
    System.Threading.Tasks.Task<link_sent> send_link(email_request asked);

    /// <summary>
    /// Trades the one-off sign-in link for the person it names.
    /// </summary>
    [route("POST", "/api/login/token")]
    System.Threading.Tasks.Task<person_named> redeem(token_request asked);

    /// <summary>
    /// The guest's name.
    /// </summary>
    [route("POST", "/api/guest")]
    System.Threading.Tasks.Task<guest_named> name_guest(guest_request asked);

    /// <summary>
    /// Who is waiting to be let in.
    /// </summary>
    [route("GET", "/api/waitlist")]
    System.Threading.Tasks.Task<System.Collections.Generic.List<waiting_entry>> waitlist();

    /// <summary>
    /// Lets one waiting person in and mails them, when mail works.
    /// </summary>
    [route("POST", "/api/waitlist/{id}/approve")]
    System.Threading.Tasks.Task<mail_outcome> approve(string id);

    /// <summary>
    /// Takes one person off the waiting list.
    /// </summary>
    [route("DELETE", "/api/waitlist/{id}")]
    System.Threading.Tasks.Task decline(string id);

    /// <summary>
    /// The signed-in singer's own profile.
    /// </summary>
    [route("PUT", "/api/me")]
    System.Threading.Tasks.Task set_profile(profile_request asked);

    /// <summary>
    /// The piece is in the path and the rest in shown_request, like the other piece routes under
    /// /api/me.
    /// </summary>
    [route("PUT", "/api/me/shared/{piece}")]
    System.Threading.Tasks.Task show_shared(string piece, shown_request asked);

    /// <summary>
    /// The signed-in singer's own progress through a tour.
    /// </summary>
    [route("PUT", "/api/me/tours/{tour}")]
    System.Threading.Tasks.Task set_tour(string tour, tour_request asked);

    /// <summary>
    /// The signed-in singer's own playback and view settings for one piece.
    /// </summary>
    [route("PUT", "/api/me/places/{piece}")]
    System.Threading.Tasks.Task set_places(string piece, places_request asked);

    /// <summary>
    /// The signed-in singer's own markup for one piece's score copy.
    /// </summary>
    [route("PUT", "/api/me/marks/{piece}")]
    System.Threading.Tasks.Task set_marks(string piece, [at_most(1500000, "Die Notizen sind zu gross.")] marks_request asked);

    /// <summary>
    /// The signed-in singer's own part checklist for one piece.
    /// </summary>
    [route("PUT", "/api/me/parts/{piece}")]
    System.Threading.Tasks.Task set_part(string piece, part_request asked);

    /// <summary>
    /// Every account and who is on which list; for the administrator.
    /// </summary>
    [route("GET", "/api/admin/accounts")]
    System.Threading.Tasks.Task<accounts_overview> overview();

    /// <summary>
    /// Whether a new account can be opened.
    /// </summary>
    [route("PUT", "/api/admin/signup")]
    System.Threading.Tasks.Task set_signup(signup_request asked);

    /// <summary>
    /// The mail account that sends sign-in links.
    /// </summary>
    [route("PUT", "/api/admin/mail")]
    System.Threading.Tasks.Task set_mail(mail_request asked);

    /// <summary>
    /// Sends a test letter to the given address.
    /// </summary>
    [route("POST", "/api/admin/mail/test")]
    System.Threading.Tasks.Task<mail_outcome> try_mail(email_request asked);

    /// <summary>
    /// A new group.
    /// </summary>
    [route("POST", "/api/admin/groups")]
    System.Threading.Tasks.Task<made_group> add_group(group_request asked);

    /// <summary>
    /// Only the name changes.
    /// </summary>
    [route("PUT", "/api/admin/groups/{id}")]
    System.Threading.Tasks.Task rename_group(string id, group_request asked);

    /// <summary>
    /// Removes the group named in the path and sends no body.
    /// </summary>
    [route("DELETE", "/api/admin/groups/{id}")]
    System.Threading.Tasks.Task remove_group(string id);

    /// <summary>
    /// Changes the password singers type in for that one group.
    /// </summary>
    [route("PUT", "/api/admin/groups/{id}/password")]
    System.Threading.Tasks.Task set_group_password(string id, group_password_request asked);

    /// <summary>
    /// Like the password route, the group comes from the path and the setting in its own request.
    /// </summary>
    [route("PUT", "/api/admin/groups/{id}/guest-link")]
    System.Threading.Tasks.Task set_guest_link(string id, group_guest_link_request asked);

    /// <summary>
    /// A new user, with the groups they are on.
    /// </summary>
    [route("POST", "/api/admin/users")]
    System.Threading.Tasks.Task<made_user> add_user(user_request asked);

    /// <summary>
    /// Takes the same user_request as add_user, applied to the user named in the path.
    /// </summary>
    [route("PUT", "/api/admin/users/{id}")]
    System.Threading.Tasks.Task set_groups(string id, user_request asked);

    /// <summary>
    /// Sends no body, and the user comes from the path.
    /// </summary>
    [route("DELETE", "/api/admin/users/{id}")]
    System.Threading.Tasks.Task remove_user(string id);
}
