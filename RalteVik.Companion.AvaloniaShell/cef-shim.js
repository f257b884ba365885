// Loaded before app.js in the Linux shell's copy of the page: gives it the WebView2-style
// chrome.webview.postMessage(object), carried as JSON text over the raltevikHost object that
// CefBridgeTransport registers. Messages the other way arrive through window.__raltevikDispatch.
window.chrome = window.chrome || {};
window.chrome.webview = window.chrome.webview || {
  postMessage: (message) => window.raltevikHost.postMessage(JSON.stringify(message)),
};
