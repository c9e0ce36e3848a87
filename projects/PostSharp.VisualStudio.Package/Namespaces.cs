// Namespaces that files of this assembly import but whose types stand elsewhere or nowhere: PostSharp.Settings is
// the settings library's (no type of it is used by the files built here), PostSharp.VisualStudio.Model.Code holds
// the declaration model that is not built yet, the Tagging ones are declared by no part.
namespace PostSharp.Settings { }
namespace PostSharp.VisualStudio.Model.Code { }
namespace PostSharp.VisualStudio.Tagging.Code { }
namespace PostSharp.VisualStudio.Tagging.Concurrency { }
