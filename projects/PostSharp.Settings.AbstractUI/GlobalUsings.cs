// 119 names the web-browser helper of the settings support library (120, PostSharp.Settings.Utilities) where WPF has
// a control of the same name, and calls the visual-tree helper of PostSharp.Settings.Utils without importing it.
global using WebBrowser = PostSharp.Settings.Utilities.WebBrowser;
global using PostSharp.Settings.Utils;
