using System.Collections.Generic;
using System.Linq;
using Autodesk.C4R.Model.Client.DataContracts;

namespace RSCloudClient.ModelPermission
{
    public static class ModelPermissionHelpers
    {
        /// <summary>
        /// Sort the given users by user ID.
        /// </summary>
        public static IList<User> SortUsers(IEnumerable<User> users)
        {
            // Returns a new list in ascending ID order; OrderBy is stable, so equal IDs keep their
            // input order.
            return users.OrderBy(x => x.UserId).ToList();
        }
    }
}
