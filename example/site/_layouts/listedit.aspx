<%@ Page Language="C#" MasterPageFile="~/_host/host.master" Inherits="Zalvetra.Example.Pages.ListSettingsPage" %>
<asp:Content ContentPlaceHolderID="Main" runat="server"><asp:PlaceHolder ID="Body" runat="server" /></asp:Content>
