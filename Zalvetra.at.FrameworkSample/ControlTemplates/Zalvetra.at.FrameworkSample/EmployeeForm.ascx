<%@ Control Language="C#" Inherits="Zalvetra.at.SharePoint.Forms.BaseForm, Zalvetra.at.SharePoint" %>
<%@ Register TagPrefix="Zalvetra" Namespace="Zalvetra.at.SharePoint.Controls" Assembly="Zalvetra.at.SharePoint" %>
<%-- Form view of the Employees list (new, edit and display): an employee name may occur once. --%>
<script runat="server">
    protected override void OnInit(EventArgs e)
    {
        UniqueField = "Title";
        base.OnInit(e);
    }
</script>
<asp:Panel ID="PanelInformationBar" runat="server" />
<div class="ms-formtoolbar"><Zalvetra:SaveButtonEx ID="UpperSaveButton" runat="server" /></div>
<Zalvetra:ListFieldIteratorEx ID="ListFieldIterator" runat="server" />
<div class="ms-formtoolbar"><Zalvetra:SaveButtonEx ID="LowerSaveButton" runat="server" /></div>
