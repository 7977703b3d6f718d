/*
 * Builds two page-authorization role sets, for console access and for console management. Each one
 * adds the bootstrap admin roles to the shared list and drops duplicates without regard to case.
 */
using BrinoRex.AccessControl;

namespace BrinoRex.Admin.AccessControl;

public static class AdminPageAuthorizationRoles
{
    public static string[] ConsoleAccess { get; } = AccessControlRoles.ConsoleAccessRoles
        .Concat(AccessControlRoles.BootstrapAdminRoles)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static string[] ConsoleManagement { get; } = AccessControlRoles.ConsoleManagementRoles
        .Concat(AccessControlRoles.BootstrapAdminRoles)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
}
