using System;
using System.IO;
using System.Linq;

namespace Zenvitor.Infrastructure.Utility
{
    /// <summary>
    /// The program-wide log: each call writes one line with its arguments to Zenvitor.log in the
    /// log folder; it never throws.
    /// </summary>
    public static class Log
    {
        private static readonly Zenvitor.CommUtilities.Log log = new Zenvitor.CommUtilities.Log(
            Path.Combine(Zenvitor.CommUtilities.Config.UserAppLogDir, "Zenvitor.log"), "");

        /// <summary>
        /// Logs an exception with the values that explain it as information.
        /// </summary>
        public static void I(Exception ex, params object[] args)
        {
            log.i(Caller(ex), "", Join(args) + " " + ex);
        }

        /// <summary>
        /// Logs an error made of the given values (texts or exceptions).
        /// </summary>
        public static void E(params object[] args)
        {
            log.e("", "", Join(args));
        }

        private static string Caller(Exception ex)
        {
            return ex != null && ex.TargetSite != null && ex.TargetSite.DeclaringType != null ? ex.TargetSite.DeclaringType.Name : "";
        }

        private static string Join(object[] args)
        {
            return args == null ? "" : string.Join(" ", args.Select(a => Convert.ToString(a)));
        }
    }
}
