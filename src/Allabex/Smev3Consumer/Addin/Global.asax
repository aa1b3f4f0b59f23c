<%@ Application Inherits="Allabex.Smev3Consumer.Addin.WebApplication" Language="C#" %>
