<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WebhardFile.aspx.cs" Inherits="Service.WebhardFile" %>
