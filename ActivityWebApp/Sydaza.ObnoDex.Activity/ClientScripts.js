<script type="text/javascript">
// EmployeeActivity.aspx: the transfer controls (UserList and "Передать") stay hidden until the "Исполнитель" link is clicked.
window.addEventListener("load", function () {
	var list = document.getElementById("UserList");
	var link = document.querySelector(".changeExecutor a");
	if (!list || !link)
		return;
	var transfer = list.closest("table");
	transfer.style.display = "none";
	link.onclick = function () {
		transfer.style.display = transfer.style.display == "none" ? "" : "none";
		return false;
	};
});
</script>
