<%@ Page Language="C#" Inherits="Pyramid.LogPage" %>
<!DOCTYPE html>
<html>
<head><title>Anropslogg</title></head>
<body>
    <form method="post" action="Log.aspx">
        <label><input type="checkbox" name="EnableLogging" <%= Pyramid.LogSettings.Default.EnableLogging ? "checked" : "" %> /> Logga anrop</label>
        <label><input type="checkbox" name="AlsoLogRequestAndResponseContent" <%= Pyramid.LogSettings.Default.AlsoLogRequestAndResponseContent ? "checked" : "" %> /> Logga även anropens och svarens innehåll</label>
        <input type="submit" value="Spara" />
    </form>
    <p><a href="Log.aspx?delete">Töm loggen</a></p>
    <table border="1">
        <tr><th>Tid</th><th>Företag</th><th>Millisekunder</th><th>WTS-försök</th><th>Anrop</th><th>Svar</th></tr>
        <% foreach (dynamic row in GetRows(1000)) { %>
        <tr>
            <td><%: row.timestamp %></td>
            <td><%: row.companynumber %></td>
            <td><%: row.milliseconds %></td>
            <td><%: row.wtstries %></td>
            <td><a href="Log/Request?id=<%: row.id %>"><%: GetDescription(row.requestBytes, row.contenttype, row.charset) %></a></td>
            <td><a href="Log/Response?id=<%: row.id %>"><%: GetDescription(row.responseBytes, row.contenttype, row.charset) %></a></td>
        </tr>
        <% } %>
    </table>
</body>
</html>
