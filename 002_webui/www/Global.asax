<%@ Application Language="C#" Inherits="ObdeDex.Blog.Global" %>
