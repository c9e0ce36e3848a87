// Namespaces that 105's files import and that no part fills.
namespace PostSharp.HQ.Wizard.Settings { }
namespace PostSharp.HQ.Wizard.Controls { }
namespace PostSharp.HQ.Utilities { }
namespace PostSharp.HQ.Licensing.Properties { }
namespace PostSharp.HQ.UI.Views.Common.FormattedText.Structures { }
namespace PostSharp.Compiler.Settings.Composition { }
namespace PostSharp.HQ.Net.Messages { }
namespace PostSharp.HQ.UserInterface { }
namespace PostSharp.UserInterface { }
namespace PostSharp.UserInterface.Licensing { }
namespace PostSharp.HQ.Annotations { }
namespace PostSharp.HQ.Properties { }
namespace PostSharp.HQ.CompiledImages.Properties { }
namespace PostSharp.HQ.PackageManagement { }
namespace PostSharp.HQ.PseudoInstaller { }
namespace PostSharp.Host.Messaging { }
