<%@ Control Language="C#" Inherits="Zalvetra.at.SharePoint.Fields.LookupPickerFieldEditor" %>
<%@ Assembly Name="Zalvetra.at.SharePoint.Fields" %>
<%@ Assembly Name="Microsoft.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormControl ID="IFC_Web" runat="server" LabelText="Website">
  <asp:DropDownList ID="WebField" runat="server" AutoPostBack="true" OnSelectedIndexChanged="WebField_SelectedIndexChanged" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_List" runat="server" LabelText="Liste">
  <asp:DropDownList ID="ListField" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ListField_SelectedIndexChanged" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_MainDisplayField" runat="server" LabelText="Hauptanzeigefeld">
  <asp:DropDownList ID="MainDisplayColumnField" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_AdditioanlSearchFields" runat="server">
  <asp:CheckBoxList ID="AdditionalSearchColumnsField" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_AdditioanlDisplayFields" runat="server">
  <asp:CheckBoxList ID="AdditionalDisplayColumnsField" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_LimitContentTypes" runat="server">
  <asp:CheckBoxList ID="ContentTypes" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_Options" runat="server">
  <asp:CheckBox ID="AllowMultiValue" runat="server" Text="Mehrere Werte zulassen" /><br />
  <asp:CheckBox ID="AllowShowAll" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="IFC_Scope" runat="server">
  <asp:DropDownList ID="SearchScope" runat="server" />
</SharePoint:InputFormControl>
