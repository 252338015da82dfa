/*
 * Holds a JSON text sample whose part value has padding spaces and whose second path step omits
 * len.
 */
namespace StimmigServer;

static class shared_tests
{
    const string
        said =
            "{\"part\": \" Alt \", "
            + "\"label\": \"Probe\", \"lead\": 0.25, \"scale\": 1.5, "
            + "\"path\": [{\"m\": 1, \"sec\": 0.25, \"len\": 2}, {\"m\": 2, \"sec\": 2.25}], "
            + "\"owner\": \"jemand\", \"mehr\": 1}";
}
