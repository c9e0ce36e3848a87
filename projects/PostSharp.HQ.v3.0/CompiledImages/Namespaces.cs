// Namespaces that 105's compiled-images processes import and that no part fills.
namespace PostSharp.HQ.Annotations { }
namespace PostSharp.HQ.Properties { }
namespace PostSharp.HQ.CompiledImages.Properties { }
namespace PostSharp.HQ.PackageManagement { }
namespace PostSharp.HQ.PseudoInstaller { }
namespace PostSharp.Host.Messaging { }
