<%@ Page Language="C#" Inherits="ObnoDex.Development.Web.ClassPage" %>
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<title><%= Server.HtmlEncode(PageTitle) %></title>
<style>
body { font-family: Tahoma, Verdana, sans-serif; font-size: 9pt; }
td { font-size: 9pt; }
pre { margin: 0; tab-size: 4; font-family: Consolas, "Courier New", monospace; }
.element-name { font-weight: bold; }
.element-type { color: teal; }
.element-value { color: maroon; }
.element-caption { color: gray; }
.element-warning, .error { color: red; }
.details { margin: 2pt 0 6pt 16pt; padding: 4pt; border-left: 2px solid LightSteelBlue; background: #f8f8fc; }
.details-caption { color: gray; font-style: italic; }
.details-body { margin-bottom: 4pt; }
.code-keyword { color: blue; }
.code-identifier { color: black; }
.code-symbol { color: #555; }
.code-string, .code-html-attribute-value { color: #a31515; }
.code-number, .code-date-time, .code-boolean, .code-value { color: #098658; }
.code-comment { color: green; }
.code-html-element-name { color: maroon; }
.code-html-attribute-name { color: red; }
.code-html-entity { color: purple; }
.code-html-text { color: #333; }
.code-asp-embedding { background: yellow; }
</style>
<script>
// Раскрывает и скрывает подробности Details<id>, стрелка раскрывателя Expander<id> - вниз или вверх.
function ShowHideDetails(id) {
	var details = document.getElementById('Details' + id), expander = document.getElementById('Expander' + id);
	var show = details.style.display == 'none';
	details.style.display = show ? '' : 'none';
	expander.innerHTML = expander.innerHTML.replace(show ? '\u25BC' : '\u25B2', show ? '\u25B2' : '\u25BC');
}
// Раскрывает "Файлы": при первом раскрытии берёт с MemberFiles.ashx файлы метаданных, где описан член класса.
function ShowHideFiles(id) {
	var details = document.getElementById('Details' + id);
	if (!details.loaded) {
		details.loaded = true;
		var target = details.firstChild || details, request = new XMLHttpRequest();
		request.open('GET', 'MemberFiles.ashx?app=' + encodeURIComponent(new URLSearchParams(location.search).get('app'))
			+ '&class=' + encodeURIComponent(details.getAttribute('class_name'))
			+ '&memberType=' + encodeURIComponent(details.getAttribute('memberType'))
			+ '&memberName=' + encodeURIComponent(details.getAttribute('memberName')));
		request.onload = function () {
			target.innerHTML = request.status == 200 ? request.responseText : '<span class=error>Ошибка ' + request.status + '</span>';
		};
		target.innerHTML = '...';
		request.send();
	}
	ShowHideDetails(id);
}
</script>
</head>
<body>
<%= BodyHtml %>
</body>
</html>
