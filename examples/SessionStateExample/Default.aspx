<%@ Page Language="C#" %>
<%
    // The session counter goes up by one on each request of the same session; ?app=text sets the
    // application value that every session sees.
    int count = Session["count"] == null ? 1 : (int)Session["count"] + 1;
    Session["count"] = count;
    if (Request.QueryString["app"] != null)
        Application["message"] = Request.QueryString["app"];
%>
<html>
<body>
<p>Session counter: <span id="count"><%= count %></span></p>
<p>Application value: <span id="app"><%= Application["message"] %></span></p>
</body>
</html>
