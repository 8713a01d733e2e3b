<%@ Page Language="C#" Inherits="Pyramid.WebServicePage" %>
<!DOCTYPE html>
<html>
<head><title>Pyramid webbtjänst</title></head>
<body>
    <p>Denna adress är Pyramids webbtjänst för företag <%: RouteData.Values["company"] %>.</p>
    <p><a href="?wsdl">Tjänstebeskrivning (WSDL)</a></p>
</body>
</html>
