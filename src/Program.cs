/*
 * Runs the viewer form on an STA thread, passing it the arguments as a name-to-value map from
 * ParseArguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Obrotro.RDPViewer
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new RDPViewer(ParseArguments(args)));
        }

        /// <summary>
        /// Each Name=Value argument, split at the first '=', such as IcaFilePath=desk.ica.
        /// </summary>
        internal static Dictionary<string, string> ParseArguments(string[] args)
        {
            var dict = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int separator = arg.IndexOf('=');
                // An argument without '=' or starting with '=' is skipped; 'A=b=c' stores A as
                // 'b=c', and a repeated name keeps its last value.
                if (separator > 0) dict[arg.Substring(0, separator)] = arg.Substring(separator + 1);
            }
            return dict;
        }
    }
}
