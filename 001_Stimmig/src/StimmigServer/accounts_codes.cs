using System.Collections.Generic;
using System.Linq;

namespace StimmigServer
{
    /// <summary>The other half of accounts: a person's groups set by the administration, and a typed code read.</summary>
    internal sealed partial class accounts
    {
        /// <summary>
        /// Sets the groups a person is in and the groups they run, each list only within the groups that
        /// exist; a list that is null leaves that setting as it is. False when there is no such person.
        /// </summary>
        public bool set_groups(string id, List<string> groups, List<string> admin_of)
        {
            lock (gate)
            {
                person_account user = by_id(id);
                if (user == null) return false;
                if (groups != null) user.groups = groups.Where(group_known).Distinct().ToList();
                if (admin_of != null) user.admin_of = admin_of.Where(group_known).Distinct().ToList();
                save();
                return true;
            }
        }

        /// <summary>
        /// The code as it is kept, from what was typed: blanks anywhere dropped and letters made upper
        /// case, so "ac 3d7 fgh" is "AC3D7FGH"; null when that is not the shape of a code.
        /// </summary>
        private static string code_of(string typed)
        {
            string value = new string((typed ?? "").Where(letter => !char.IsWhiteSpace(letter)).ToArray()).ToUpperInvariant();
            return code_shape.IsMatch(value) ? value : null;
        }
    }
}
