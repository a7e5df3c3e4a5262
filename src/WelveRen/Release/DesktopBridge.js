// Joins the library page to the desktop window. The window adds this script to every document, with
// __APPLICATION_ORIGIN__ swapped for its application origin; on any other origin it does nothing.
(function () {
    "use strict";
    if (window.location.origin !== "__APPLICATION_ORIGIN__" || !window.chrome || !window.chrome.webview) return;
    var webview = window.chrome.webview;

    // Sends one command to the window: restart, reload, open-data, check, state, or theme with "dark" or "light".
    window.lukasWindowsCommand = function (action, theme) {
        webview.postMessage({ type: "lukas-windows-command", action: action, theme: theme });
    };

    // Hands each state message from the window on to the page as a "lukas-windows-state" event.
    webview.addEventListener("message", function (event) {
        if (event.data && event.data.type === "lukas-windows-state")
            window.dispatchEvent(new CustomEvent("lukas-windows-state", { detail: event.data }));
    });
})();
