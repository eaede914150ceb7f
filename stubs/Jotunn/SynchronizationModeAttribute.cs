// Stand-in for the library's config synchronization declaration: when admin-only settings are enforced.
using System;

namespace Jotunn.Utils
{
    public enum AdminOnlyStrictness
    {
        IfOnServer,
        Always
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }

        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
            EnforceAdminOnly = enforceAdminOnly;
        }
    }
}
