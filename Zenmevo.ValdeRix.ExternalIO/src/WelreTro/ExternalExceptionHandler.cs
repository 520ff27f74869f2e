/*
 * Logs every exception except IOException through log4net, which is silently dropped. The logger
 * is named by the caller or, when no name is given, by the declaring type of the method one frame
 * up the stack.
 */
using log4net;
using Zenmevo.Webfeel.IO;
using System;
using System.Diagnostics;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    class ExternalExceptionHandler
    {
        public static void HandleException(Exception ex, string nombre = null)
        {
            if (!(ex is IOException))
            {
                if(nombre == null)
                {
                    StackFrame frame = new StackFrame(1);
                    var method = frame.GetMethod();
                    nombre = method.DeclaringType.Name;
                }
                var log = LogManager.GetLogger(nombre);
                log.Error(ex);
            }
        }
    }
}
