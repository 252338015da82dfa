namespace Stimmig;

// the learning calls, sent as http requests: the learning package for a piece, and the answers taken back in.
internal sealed class learning_requests : request_sender, learning_api {

    public learning_requests(transport send) : base(send) { }

    public System.Threading.Tasks.Task<stored_file> learning_package(string folder, string piece) =>
        ask_file("GET", asked(asked("/api/admin/learning", "folder", folder), "piece", piece));

    /// <summary>
    /// the zip bytes are posted as they are. The reply must be a record.
    /// </summary>
    public async System.Threading.Tasks.Task<taken_answers> take_answers(sent_file content) =>
        taken_answers.from_json(json.as_record(
            await ask("POST", "/api/admin/answers", new sent_body("application/zip", "", content.bytes)),
            "taken_answers"));
}
