/*
 * Maps person and group ids to names, and finds a group for a name.
 */
namespace StimmigServer;

interface people
{
    string person_name(string id);

    string group_name(string id);

    string group_for(string name);
}
