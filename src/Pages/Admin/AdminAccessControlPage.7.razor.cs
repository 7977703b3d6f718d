using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AccessControl;
using BrinoRex.Admin.Services;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin
{
    [Route("/admin/access-control")]
    [Route("/admin/access-control/people")]
    [Route("/admin/access-control/groups")]
    [Route("/admin/access-control/roles")]
    [Route("/admin/access-control/invitations")]
    [Route("/admin/access-control/app-access")]
    [Route("/admin/access-control/features")]
    public partial class AdminAccessControlPage : LocalizedComponentBase
    {
    }
}
