<%@ Page Language="C#" Inherits="Lanmefen.Opensource.Snippets.SecurityCheck.SecurityCheck" %>
<!DOCTYPE html>
<html>
<head>
    <title>Security check</title>
    <style>
        .dot { display: inline-block; width: 10px; height: 10px; border-radius: 50%; }
        .dot-request-success { background: green; }
        .dot-request-error { background: red; }
        .dot-request-timeout { background: orange; }
        .dot-request-unknown { background: gray; }
        .request-success { color: green; }
        .request-error { color: red; }
        .request-timeout { color: orange; }
    </style>
</head>
<body>
    <h1>Security check</h1>
    <table>
        <tr><th></th><th>Name</th><th>Physical path</th><th>URL</th><th>Access</th><th>Type</th></tr>
        <%= MainOutput %>
    </table>
    <p>Requests: <%= RequestTotal %>, secure: <%= RequestSuccess %>, access: <%= RequestFails %>, timeouts: <%= RequestTimeouts %></p>
    <p><%= EndMessage %></p>
    <%= Notice %>
</body>
</html>
