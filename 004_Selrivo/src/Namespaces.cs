// Namespaces que os arquivos só importam (nenhum tipo deles é usado).
namespace Selrivo.Core.Database.MongoModel { }
namespace Selrivo.Core.Database.RavenCast { }
namespace Selrivo.Core.Database.Options { }
namespace Selrivo.Core.Database.Messaging { }
namespace Selrivo.Core.Database.Update { }
namespace Selrivo.Core.Database.InterfaceImplementations { }
namespace Selrivo.Core.Database.Changes { }
namespace Selrivo.Core.Database.Callable { }
namespace Selrivo.Core.DatabaseInterfaces.Options { }
namespace Selrivo.Core.Commom.Debugger.Enum { }
namespace Selrivo.Core.Commom.Logging { }
