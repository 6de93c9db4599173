// Namespaces that the product's files import and that hold no type of this library.
namespace nsoftware.async { }
namespace nsoftware.Sys.CloudStorage { }
namespace nsoftware.Sys.IO { }
namespace nsoftware.Sys.IO.Storage { }
namespace nsoftware.Sys.Internal.TLS { }
namespace nsoftware.Sys.Net { }
namespace nsoftware.Sys.RPC { }
namespace nsoftware.Sys.Security { }
namespace nsoftware.Sys.Service { }
