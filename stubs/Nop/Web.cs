// Stands in for nopCommerce (Nop.Web, Nop.Web.Framework): the admin area base controller, menu and filters the plugin uses.
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
        /// <summary>Answers 403 to a user without the permission</summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(StatusCodes.Status403Forbidden, "Access denied");
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action only for a form post that holds one of the named buttons</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && request.Form.Keys.Any(key => _submitButtonNames.Contains(key));
        }
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem) => RootMenuItem = rootMenuItem;

        public AdminMenuItem RootMenuItem { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public static class AdminMenuDefaults
    {
        public const string ConfigurationMenuSystemName = "Configuration";
    }

    public class AdminMenuItem
    {
        public bool Visible { get; set; }
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Nop's mark of admin-area requests; the plugin imports this namespace, the stand-in checks nothing with it</summary>
    public class AuthorizeAdminAttribute : System.Attribute
    {
    }
}
