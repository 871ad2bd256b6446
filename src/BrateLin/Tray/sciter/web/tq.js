// Shared by the tray's pages. tq("Method", arg…) sends a tqcall: request, which the tray
// answers with the bridge method's result text; the tray pushes data through window.__tqPush.
function tq(method) {
  var args = Array.prototype.slice.call(arguments, 1);
  return fetch("tqcall:" + method + "?args=" + encodeURIComponent(JSON.stringify(args))).then(function (r) { return r.text(); });
}
function $(id) { return document.getElementById(id); }
function esc(s) {
  return String(s == null ? "" : s).replace(/[&<>"]/g, function (c) { return { "&": "&amp;", "<": "&lt;", ">": "&gt;", "\"": "&quot;" }[c]; });
}
// Newest first in the page's #list.
function add(html) { var li = document.createElement("li"); li.innerHTML = html; $("list").insertBefore(li, $("list").firstChild); return li; }
// Fits a toast's window to the page.
function fit() { tq("ResizeTo", document.body.scrollWidth, document.body.scrollHeight); }
