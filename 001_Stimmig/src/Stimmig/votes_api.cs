/*
 * Describes the votes HTTP interface: a route attribute ties each method to a verb and path, and
 * every brace placeholder in a path matches a string parameter of the same name. Bodies arrive as
 * the request-typed parameters, and every call except listing and removal answers with the vote's
 * detail.
 */
namespace Stimmig;

interface votes_api
{
    [route("GET", "/api/votes")]
    Task<vote_overview> votes();

    [route("POST", "/api/votes")]
    Task<vote_detail> open_vote(vote_request asked);

    [route("GET", "/api/votes/{id}")]
    Task<vote_detail> vote(string id);

    [route("PUT", "/api/votes/{id}")]
    Task<vote_detail> change_vote(string id, vote_request asked);

    [route("POST", "/api/votes/{id}/end")]
    Task<vote_detail> end_vote(string id);

    [route("DELETE", "/api/votes/{id}")]
    Task remove_vote(string id);

    [route("POST", "/api/votes/{id}/songs")]
    Task<vote_detail> propose(string id, song_request asked);

    [route("DELETE", "/api/votes/{id}/songs/{song}")]
    Task<vote_detail> withdraw(string id, string song);

    [route("PUT", "/api/votes/{id}/ballot")]
    Task<vote_detail> cast(string id, ballot_request asked);

    [route("POST", "/api/votes/{id}/posts")]
    Task<vote_detail> write(string id, post_request asked);

    [route("DELETE", "/api/votes/{id}/posts/{post}")]
    Task<vote_detail> unwrite(string id, string post);
}
