/* Stand-in for the WebView2 native loader: a shared library with nothing in it but a marker. */
int webview2_loader_standin = 1;
