/*
 * Adds this plugin's entries to the admin menu each time the menu is built. It finds or creates a
 * shared company node under the root, then appends a plugin node holding two links: the credential
 * list and the configuration page. Each link's visibility follows its own permission. Nothing is
 * added when there is no root item or when the user holds neither permission.
 */
using MelveVo.Plugin.Misc.Passkeys.Infrastructure.Cache;
using Nop.Core;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.Passkeys.Infrastructure
{
    public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPermissionService _permissionService;
        private readonly IWorkContext _workContext;
        public AdminMenuCreatedEventConsumer(
            ILocalizationService localizationService,
            IPermissionService permissionService,
            IWorkContext workContext)
        {
            _localizationService = localizationService;
            _permissionService = permissionService;
            _workContext = workContext;
        }

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            if (eventMessage.RootMenuItem is null)
                return;

            // Both permissions are checked up front because each one later sets the Visible flag
            // of its own child link.
            var canManageCredentials = await _permissionService.AuthorizeAsync(ZENDATRAPermissionProvider.ManagePasskeysCredentials);
            var canConfigure = await _permissionService.AuthorizeAsync(ZENDATRAPermissionProvider.ConfigurePasskeys);

            // With only one permission granted, the plugin node is still added, but the other link
            // is created hidden rather than left out.
            if (!canManageCredentials && !canConfigure)
                return;

            var rootMenu = eventMessage.RootMenuItem;

            // An existing child with the company system name is reused. Repeated menu builds, or
            // other items sharing that name, then end up under one node instead of producing
            // duplicate top-level entries.
            var companyNode = rootMenu.ChildNodes
                .FirstOrDefault(x => x.SystemName == AdminMenuConstants.ZENDATRA_Menu_SysName);

            if (companyNode is null)
            {
                companyNode = new AdminMenuItem
                {
                    Visible = true,
                    SystemName = AdminMenuConstants.ZENDATRA_Menu_SysName,
                    Title = AdminMenuConstants.ZENDATRA_Menu_SysName,
                    IconClass = "far fa-dot-circle"
                };

                rootMenu.ChildNodes.Add(companyNode);
            }

            var pluginMenuItem = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Passkeys"),
                Visible = true,
                SystemName = ZENDATRAPermissionProvider.ZENDATRAPasskeysMenuSystemName,
                IconClass = "far fa-dot-circle"
            };
            
            companyNode.ChildNodes.Add(pluginMenuItem);
            // Re-sorts the company node's children by Title into a new list. The pluginMenuItem
            // reference still points at the same object, so the links added to it afterwards still
            // show up.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

             var passkeysCredentialListMenu = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Passkeys.Admin.Passkeys.Menu.PasskeysCredentialList"),
                Url = AdminMenuConstants.ZENDATRA_PasskeysCredential_List_Url,
                Visible = canManageCredentials,
                SystemName = ZENDATRAPermissionProvider.ZENDATRAPasskeysCredentialListMenuSystemName,
                IconClass = "far fa-dot-circle"
            };

            // The children are added after the sort, so within the plugin node the credential list
            // always comes before the configuration link.
            pluginMenuItem.ChildNodes.Add(passkeysCredentialListMenu);

            var passkeysConfigurationMenu = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Passkeys.Admin.Passkeys.Menu.PasskeysConfiguration"),
                Url = AdminMenuConstants.ZENDATRA_PasskeysConfig_Url,
                Visible = canConfigure,
                SystemName = ZENDATRAPermissionProvider.ZENDATRAPasskeysConfigMenuSystemName,
                IconClass = "far fa-dot-circle"
            };

            pluginMenuItem.ChildNodes.Add(passkeysConfigurationMenu);
        }
    }
}
