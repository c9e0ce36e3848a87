// Namespaces that 105's files import and that no part fills.
namespace PostSharp.HQ.Wizard.Settings { }
namespace PostSharp.HQ.Wizard.Controls { }
