// Stand-in for Microsoft.Web.Infrastructure, which NuGet here does not serve: only the member
// that MiniProfilerWebFormsEnabler calls, handed on to System.Web's own HttpApplication.RegisterModule.
using System;
using System.Web;

namespace Microsoft.Web.Infrastructure.DynamicModuleHelper
{
    public static class DynamicModuleUtility
    {
        public static void RegisterModule(Type moduleType)
        {
            HttpApplication.RegisterModule(moduleType);
        }
    }
}
