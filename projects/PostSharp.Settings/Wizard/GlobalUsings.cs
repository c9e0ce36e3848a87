// The 6.7 wizard (034) names the error handler and the web-browser helper of the settings library from
// PostSharp.Settings; the settings support library (120) keeps them in these namespaces.
global using PostSharp.Settings.ErrorHandling;
global using PostSharp.Settings.Utilities;
