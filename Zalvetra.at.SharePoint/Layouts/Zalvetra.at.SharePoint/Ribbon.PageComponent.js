// Ribbon page component: hands the ribbon the commands of the ribbonController* functions
// that RibbonScriptLoader writes into the page.
Type.registerNamespace('Zalvetra.at.SharePoint.Ribbon');

Zalvetra.at.SharePoint.Ribbon.PageComponent = function () {
    Zalvetra.at.SharePoint.Ribbon.PageComponent.initializeBase(this);
};

Zalvetra.at.SharePoint.Ribbon.PageComponent.initialize = function () {
    SP.Ribbon.PageManager.get_instance().addPageComponent(new Zalvetra.at.SharePoint.Ribbon.PageComponent());
};

Zalvetra.at.SharePoint.Ribbon.PageComponent.prototype = {
    getFocusedCommands: function () { return []; },
    getGlobalCommands: function () { return ribbonControllerGetGlobalCommands(); },
    isFocusable: function () { return false; },
    canHandleCommand: function (commandId) { return ribbonControllerCanHandleCommand(commandId); },
    handleCommand: function (commandId, properties, sequence) { return ribbonControllerHandleCommand(commandId); }
};

Zalvetra.at.SharePoint.Ribbon.PageComponent.registerClass('Zalvetra.at.SharePoint.Ribbon.PageComponent', CUI.Page.PageComponent);
NotifyScriptLoadedAndExecuteWaitingJobs('Ribbon.PageComponent.js');
