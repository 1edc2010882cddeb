/*
 * Logs method entry and exit through the container's ILogSupport; CallerMemberName fills in the
 * caller's name, so calls need no argument.
 */
using ActOutlookAddIn.Services;
using Act.WebAPI;
using System.Runtime.CompilerServices;

namespace ActOutlookAddIn.Commands
{
    public static class LogHelper
    {
        public static void LogBegin([CallerMemberName] string member = "")
        {
            var log = ServiceContainer.Current.Get<ILogSupport>();
            log.BeginMethod(member, "LogBegin");
        }

        public static void LogEnd([CallerMemberName] string member = "")
        {
            var log = ServiceContainer.Current.Get<ILogSupport>();
            log.EndMethod(member, "LogEnd");
        }
    }
}
