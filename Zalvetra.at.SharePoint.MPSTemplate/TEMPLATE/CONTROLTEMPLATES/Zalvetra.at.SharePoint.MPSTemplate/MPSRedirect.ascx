<%@ Control Language="C#" AutoEventWireup="true" Inherits="Zalvetra.at.SharePoint.MPSTemplate.MPSRedirect.MPSRedirect, Zalvetra.at.SharePoint.MPSTemplate" %>
