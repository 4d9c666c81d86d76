// Stand-in for nopCommerce: the store's named public routes (Nop.Web.Infrastructure).
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Infrastructure
{
	public class RouteProvider : BaseRouteProvider, IRouteProvider
	{
		public int Priority => 0;

		/// <summary>
		/// Only five named routes are mapped here, far fewer than nopCommerce's own provider
		/// registers.
		/// </summary>
		public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
		{
			endpointRouteBuilder.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
			endpointRouteBuilder.MapControllerRoute("Login", "login", new { controller = "Customer", action = "Login" });
			endpointRouteBuilder.MapControllerRoute("Register", "register", new { controller = "Customer", action = "Register" });
			endpointRouteBuilder.MapControllerRoute("Logout", "logout", new { controller = "Customer", action = "Logout" });
			endpointRouteBuilder.MapControllerRoute("CustomerInfo", "customer/info", new { controller = "Customer", action = "Info" });
		}
	}
}
