<%@ Page Language="C#" Inherits="Zalvetra.Example.Pages.ListFormRedirectPage" %>
