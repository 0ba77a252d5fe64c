// Namespaces that the service files import and take nothing from.
namespace DRCommon.DAL { }
namespace DRCommon.Models { }
namespace DRCommon.Models.Results { }
namespace WELRAREX.DAL { }
namespace WELRAREX.DAL.Abs { }
namespace WELRAREX.DAL.AESThrottleAttempt { }
namespace WELRAREX.Models.FolderSelector { }
namespace WELRAREX.Models.OpSys { }
namespace WELRAREX.Managers { }
